// Stand-in for the maker's SDK: downloads the user's scanned documents from the cloud into the
// folder of the saved SyncConfiguration, with their metadata when asked, and removes them from
// the cloud when asked. The jobs it has downloaded are recorded in the config directory, so none
// is downloaded twice.
namespace ZenmeBex.JobSync.Core;

using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Api;

public class ScanJob
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public Dictionary<string, string>? Metadata { get; set; }
}

public class SyncHelper(ILoggerFactory loggerFactory)
{
    private const string DownloadedFileName = "sync-downloaded.json";

    private static readonly object Sync = new();
    private static string? _configDir;
    private static HashSet<string> _downloaded = [];

    private readonly ILogger<SyncHelper> _logger = loggerFactory.CreateLogger<SyncHelper>();

    public static void SetConfigDir(string configDir, bool createIfMissing)
    {
        if (createIfMissing)
            Directory.CreateDirectory(configDir);
        lock (Sync)
        {
            _configDir = configDir;
            var file = Path.Combine(configDir, DownloadedFileName);
            _downloaded = File.Exists(file) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(file)) ?? [] : [];
        }
        ConfigManager.Init(configDir);
    }

    public async Task ExecuteAsync()
    {
        var config = ConfigManager.Config;
        if (config?.DirectoryPath is not { Length: > 0 } directory || CredentialManager.Token is null)
        {
            _logger.LogDebug("Scan job sync skipped: not configured in {ConfigDir}", _configDir);
            return;
        }

        using var client = new OptimiCaptureClient(CredentialManager.BaseUri);
        client.AuthenticationProvider = new AuthenticationProvider(client);
        var service = client.Service;
        var route = config.WorkflowId is > 0 ? $"api/scan-jobs?workflowId={config.WorkflowId}" : "api/scan-jobs";
        List<ScanJob> jobs;
        using (var listResponse = await service.SendAsync(WithPassword(HttpMethod.Get, route, config)).ConfigureAwait(false))
        {
            jobs = await JsonSerializer.DeserializeAsync<List<ScanJob>>(
                await listResponse.Content.ReadAsStreamAsync().ConfigureAwait(false), OptimiCaptureService.Json).ConfigureAwait(false) ?? [];
        }

        Directory.CreateDirectory(directory);
        foreach (var job in jobs)
        {
            var key = $"{CredentialManager.BaseUri.Authority}/{job.Id}";
            if (!IsDownloaded(key))
            {
                var target = await DownloadAsync(service, job, directory, config).ConfigureAwait(false);
                if (config.SaveMetadata)
                {
                    var metadata = new XElement("Metadata",
                        (job.Metadata ?? []).Select(p => new XElement("Field", new XAttribute("Name", p.Key), p.Value)));
                    metadata.Save(Path.ChangeExtension(target, ".xml"));
                }

                MarkDownloaded(key);
                _logger.LogInformation("Downloaded scanned document {FileName}", target);
            }

            // A job whose deletion failed on an earlier run is deleted now, without downloading it again.
            if (config.DeleteJobs)
            {
                (await service.SendAsync(WithPassword(HttpMethod.Delete, $"api/scan-jobs/{job.Id}", config)).ConfigureAwait(false)).Dispose();
                _logger.LogInformation("Deleted scan job {JobId} in the cloud", job.Id);
            }
        }
    }

    private static HttpRequestMessage WithPassword(HttpMethod method, string route, SyncConfiguration config)
    {
        var request = new HttpRequestMessage(method, route);
        request.Headers.Add(ScanWorkflowsApi.PasswordHeader, config.Password ?? "");
        return request;
    }

    /// <summary>
    /// Writes the job's file through a temporary file, under a name that no file in the folder has
    /// yet ("scan (2).pdf"), so a broken transfer leaves no document and none is overwritten.
    /// </summary>
    private static async Task<string> DownloadAsync(OptimiCaptureService service, ScanJob job, string directory, SyncConfiguration config)
    {
        var name = Path.GetFileName(job.FileName) is { Length: > 0 } fileName ? fileName : $"scan-{job.Id}";
        var temp = Path.Combine(directory, $".{job.Id}.download");
        using (var file = await service.SendAsync(WithPassword(HttpMethod.Get, $"api/scan-jobs/{job.Id}/file", config)).ConfigureAwait(false))
        await using (var output = File.Create(temp))
        {
            await file.Content.CopyToAsync(output).ConfigureAwait(false);
        }

        var target = Path.Combine(directory, name);
        for (var n = 2; File.Exists(target) || (config.SaveMetadata && File.Exists(Path.ChangeExtension(target, ".xml"))); n++)
            target = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        File.Move(temp, target);
        return target;
    }

    private static bool IsDownloaded(string key)
    {
        lock (Sync)
            return _downloaded.Contains(key);
    }

    private static void MarkDownloaded(string key)
    {
        lock (Sync)
        {
            _downloaded.Add(key);
            if (_configDir != null)
                File.WriteAllText(Path.Combine(_configDir, DownloadedFileName), JsonSerializer.Serialize(_downloaded));
        }
    }
}
