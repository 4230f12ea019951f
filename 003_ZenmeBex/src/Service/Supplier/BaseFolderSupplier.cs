/*
 * Maps the service's folders to fixed paths under one root and creates each folder on first
 * access. The root itself is returned without a check.
 */
using System.IO;

namespace ZenmeBex.Service.Supplier;

public class BaseFolderSupplier : IFolderSupplier
{
    public const string RootDir                 = "/etc/ZenmeBex/PrinterDriverService";
    public const string RootTransientDir        = RootDir + "/transient";
    public const string RootPersistentDir       = RootDir + "/Persistence";

    
    public string RootDirPath { get => RootDir; }

    /// <summary>
    /// For example, this resolves to /etc/ZenmeBex/PrinterDriverService/transient/drivers.
    /// </summary>
    public string DriverPath { get => Ensure(RootTransientDir + "/drivers"); }

    public string LogPath { get => Ensure(RootTransientDir + "/logs"); }

    public string PersistencePath { get => Ensure(RootPersistentDir); }

    protected static string Ensure(string folder)
    {
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);           
        }
        return folder;
    }
}
