/*
 * Gives fixed directory paths under C:/ProgramData/ZenmeBex/ZalnoBex. A transient tree holds
 * drivers, logs, pings, purge, requests and responses, and a separate tree holds persistent data.
 */
namespace ZenmeBex.Service.Supplier;

public class WindowsFolderSupplier : BaseFolderSupplier, IFolderSupplier
{
    private const string RootDir = "C:/ProgramData/ZenmeBex/ZalnoBex";
    private const string RootTransientDir = "C:/ProgramData/ZenmeBex/ZalnoBex/transient";
    private const string RootPersistentDir = "C:/ProgramData/ZenmeBex/ZalnoBex/persistence";

    /// <summary>
    /// This is the only path not passed through Ensure; every other getter calls Ensure on each
    /// access. Forward slashes are accepted by Windows file APIs.
    /// </summary>
    public string RootDirPath => RootDir;

    public string DriverPath => Ensure($"{RootTransientDir}/drivers");

    public string LogPath => Ensure($"{RootTransientDir}/logs");

    public string PingPath => Ensure($"{RootTransientDir}/pings");

    public string PurgePath => Ensure($"{RootTransientDir}/purge");

    public string RequestPath => Ensure($"{RootTransientDir}/requests");

    public string ResponsePath => Ensure($"{RootTransientDir}/responses");

    public string PersistencePath => Ensure(RootPersistentDir);
}
