/*
 * Supplies the application's data folders as subfolders of one temporary directory made per
 * instance, so separate instances get separate files; resources come from the test build output.
 */
using ZenmeBex.Service;

namespace ZenmeBex.Tests;

/// <summary>The program's folders under a fresh temporary directory; resources from the build output.</summary>
internal sealed class TestFolders : IAppFolderSupplier
{
    public string Root { get; } = Directory.CreateTempSubdirectory("zenmebex-").FullName;

    /// <summary>
    /// Creates the subfolder on every access if it is missing and returns its full path, so callers
    /// always get an existing folder.
    /// </summary>
    private string Sub(string name) => Directory.CreateDirectory(Path.Join(Root, name)).FullName;

    public string LpdPath => Sub("lpd-jobs");
    public string IppJobsPath => Sub("ipp-jobs");
    public string IppDataFilesPath => Sub("ipp-data-files");
    public string StashPath => Sub("stash");
    public string DirectPrintCachePath => Sub("print-cache");
    public string ClientLogsPath => Sub("logs");
    public string DataDirectory => Sub("data");
    public string CacheDirectory => Sub("cache");
    public string SettingsDirectory => Sub("settings");
    public string ResourcePath => Path.Join(AppContext.BaseDirectory, "Resources");
}
