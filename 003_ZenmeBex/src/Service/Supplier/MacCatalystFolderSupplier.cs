/*
 * Gives fixed directory paths under /etc/ZenmeBex/PrinterDriverService. A transient tree holds
 * drivers, logs, pings, purge, requests and responses, and a separate tree holds persistent data.
 */
namespace ZenmeBex.Service.Supplier;

public class MacCatalystFolderSupplier : BaseFolderSupplier, IFolderSupplier
{
    private const string RootDir = "/etc/ZenmeBex/PrinterDriverService";
    private const string RootTransientDir = "/etc/ZenmeBex/PrinterDriverService/transient";
    private const string RootPersistentDir = "/etc/ZenmeBex/PrinterDriverService/Persistence";

    public string RootDirPath => RootDir;

    public string DriverPath => $"{RootTransientDir}/drivers";

    public string LogPath => $"{RootTransientDir}/logs";

    public string PingPath => $"{RootTransientDir}/pings";

    public string PurgePath => $"{RootTransientDir}/purge";

    public string RequestPath => $"{RootTransientDir}/requests";

    public string ResponsePath => $"{RootTransientDir}/responses";

    /// <summary>
    /// Only this getter goes through the inherited Ensure; the transient paths above are returned
    /// as plain strings, unlike in the Windows supplier.
    /// </summary>
    public string PersistencePath => Ensure(RootPersistentDir);
}
