using ZenmeBex.Service;

namespace ZalnoBex.Services.Impl;

/// <summary>
/// The machine-wide folders, but with downloads going to the app's IPP data file folder: the app,
/// unlike the worker service, may not write the machine-wide driver folder.
/// </summary>
internal sealed class IppDataFileDownloadFolders(IFolderSupplier folderSupplier, IAppFolderSupplier appFolderSupplier) : IFolderSupplier
{
    public string RootDirPath => folderSupplier.RootDirPath;

    public string DriverPath => appFolderSupplier.IppDataFilesPath;

    public string LogPath => folderSupplier.LogPath;

    public string PersistencePath => folderSupplier.PersistencePath;
}
