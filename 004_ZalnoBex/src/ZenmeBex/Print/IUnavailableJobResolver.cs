using ZenmeBex.Model.Persistent;

namespace ZenmeBex.Print;

/// <summary>
/// What the user may do with one job whose printer or destination is unavailable. Each call acts
/// on the job only while it is still in the print queue.
/// </summary>
public interface IUnavailableJobResolver
{
    /// <summary>Retries the job every five minutes without asking again.</summary>
    void RequeueForRetry();

    /// <summary>Sends the job to another installed printer.</summary>
    Task RedirectAsync(InstalledPrinter newPrinter);

    /// <summary>Moves the job's file into the folder and keeps a record of it, then retries it.</summary>
    Task StashAsync(string directoryPath);

    /// <summary>Removes the job and its file.</summary>
    ValueTask CancelAsync();
}
