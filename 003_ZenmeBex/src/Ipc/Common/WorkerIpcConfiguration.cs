using ZenmeBex.Service;

namespace ZenmeBex.Ipc.Common;

/// <summary>Where the worker's socket lives; both sides find it through the folder supplier.</summary>
public static class WorkerIpcConfiguration
{
    public static string GetSocketDirectory(IFolderSupplier folderSupplier) => Path.Join(folderSupplier.RootDirPath, "ipc");

    public static string GetSocketPath(IFolderSupplier folderSupplier) => Path.Join(GetSocketDirectory(folderSupplier), "worker.sock");
}
