namespace ZenmeBex.Service;

/// <summary>
/// Asks the cloud for the newest client version and tells the user about it.
/// </summary>
public interface IUpdateService
{
    Task CheckUpdateIsAvailable(bool isRequestedByUser);
}
