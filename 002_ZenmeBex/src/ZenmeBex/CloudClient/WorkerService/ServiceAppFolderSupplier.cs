/*
 * Maps each application folder to a fixed path under ProgramData. A transient root holds incoming
 * LPD and IPP job files, and a persistence root holds IPP data files, pending jobs and the data
 * directory. Folder getters create the directory on each access, and ResourcePath points into the
 * host's content root.
 */
using Microsoft.Extensions.Hosting;
using ZenmeBex.Service;

namespace ZenmeBex.CloudClient.WorkerService;

/// <summary>
/// Supplies the machine-wide folders used by the worker service.
/// </summary>
internal class ServiceAppFolderSupplier : IAppFolderSupplier
{
    private const string JobRoot = "C:/ProgramData/ZenmeBex/ZalnoBex/transient";
    private const string Persistence = "C:/ProgramData/ZenmeBex/ZalnoBex/persistence";

    public string LpdPath => Ensure(Path.Join(JobRoot, "lpd-jobs"));
    public string IppJobsPath => Ensure(Path.Join(JobRoot, "ipp-jobs"));
    public string IppDataFilesPath => Ensure(Path.Join(Persistence, "ipp-data-files"));
    public string StashPath => Ensure(Path.Join(Persistence, "pending-jobs"));

    /// <summary>
    /// These folders have no location in the service; reading any of them throws
    /// NotImplementedException.
    /// </summary>
    public string DirectPrintCachePath => throw new NotImplementedException();
    public string ClientLogsPath => throw new NotImplementedException();
    public string DataDirectory => Ensure(Persistence);
    public string CacheDirectory => throw new NotImplementedException();
    public string SettingsDirectory => throw new NotImplementedException();

    public string ResourcePath { get; }

    public ServiceAppFolderSupplier(IHostEnvironment hostEnvironment)
    {
        ResourcePath = Path.Join(hostEnvironment.ContentRootPath, "Resources");
    }

    /// <summary>
    /// CreateDirectory also creates missing parent folders and does nothing when the folder already
    /// exists, so a repeated getter call just returns the path.
    /// </summary>
    private static string Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }
}
