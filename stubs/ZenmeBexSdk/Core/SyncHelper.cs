// Stand-in for the maker's SDK: downloads the user's scanned documents from the cloud into the
// folder of the saved SyncConfiguration, with their metadata when asked, and removes them from
// the cloud when asked.
namespace ZenmeBex.JobSync.Core;

using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenmeBex.Sdk;

public class ScanJob
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public Dictionary<string, string>? Metadata { get; set; }
}

public class SyncHelper(ILoggerFactory loggerFactory)
{
    private static string? _configDir;

    private readonly ILogger<SyncHelper> _logger = loggerFactory.CreateLogger<SyncHelper>();

    public static void SetConfigDir(string configDir, bool createIfMissing)
    {
        if (createIfMissing)
            Directory.CreateDirectory(configDir);
        _configDir = configDir;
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
        var request = new HttpRequestMessage(HttpMethod.Get, route);
        request.Headers.Add("X-Workflow-Password", config.Password ?? "");
        using var listResponse = await service.SendAsync(request).ConfigureAwait(false);
        var jobs = await JsonSerializer.DeserializeAsync<List<ScanJob>>(
            await listResponse.Content.ReadAsStreamAsync().ConfigureAwait(false), OptimiCaptureService.Json).ConfigureAwait(false) ?? [];

        Directory.CreateDirectory(directory);
        foreach (var job in jobs)
        {
            var target = Path.Combine(directory, Path.GetFileName(job.FileName));
            using (var file = await service.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"api/scan-jobs/{job.Id}/file")).ConfigureAwait(false))
            await using (var output = File.Create(target))
            {
                await file.Content.CopyToAsync(output).ConfigureAwait(false);
            }

            if (config.SaveMetadata)
            {
                var metadata = new System.Xml.Linq.XElement("Metadata",
                    (job.Metadata ?? []).Select(p => new System.Xml.Linq.XElement("Field", new System.Xml.Linq.XAttribute("Name", p.Key), p.Value)));
                metadata.Save(Path.ChangeExtension(target, ".xml"));
            }

            if (config.DeleteJobs)
                (await service.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"api/scan-jobs/{job.Id}")).ConfigureAwait(false)).Dispose();

            _logger.LogInformation("Downloaded scanned document {FileName}", target);
        }
    }
}
