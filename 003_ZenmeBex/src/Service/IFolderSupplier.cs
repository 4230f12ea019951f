namespace ZenmeBex.Service;

/// <summary>
/// Folders of the privileged side, shared by the app and the worker service.
/// </summary>
public interface IFolderSupplier
{
    string RootDirPath { get; }

    string DriverPath { get; }

    string LogPath { get; }

    string PersistencePath { get; }
}

/// <summary>
/// Folders of one program: print jobs, stash, data, cache, settings and resources.
/// </summary>
public interface IAppFolderSupplier : ZenmeBex.DataAccess.IDataFolderProvider
{
    string LpdPath { get; }

    string IppJobsPath { get; }

    string IppDataFilesPath { get; }

    string StashPath { get; }

    string DirectPrintCachePath { get; }

    string ClientLogsPath { get; }

    string CacheDirectory { get; }

    string SettingsDirectory { get; }

    string ResourcePath { get; }
}
