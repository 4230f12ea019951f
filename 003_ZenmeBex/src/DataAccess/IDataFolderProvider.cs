namespace ZenmeBex.DataAccess;

/// <summary>
/// The folder that the JSON repositories keep their files in.
/// </summary>
public interface IDataFolderProvider
{
    string DataDirectory { get; }
}
