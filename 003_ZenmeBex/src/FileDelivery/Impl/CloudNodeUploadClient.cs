using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Service.Exc;

namespace ZenmeBex.FileDelivery.Impl;

/// <summary>
/// Uploads print jobs to the cloud's node, the cloud's own storage for the jobs of its print
/// queues, signed with the user's cloud token. The HTTP client is the "CloudNodeDelivery" one,
/// whose timeouts, proxy and certificate check come from <c>CloudNodeDeliveryConfigSection</c>.
/// </summary>
public sealed class CloudNodeUploadClient : IUploadClient {
    public const string HttpClientName = "CloudNodeDelivery";

    private readonly ILogger<CloudNodeUploadClient> _logger;
    private readonly HttpClient _httpClient;
    private readonly Uri _nodeUri;
    private readonly string _accessToken;

    public CloudNodeUploadClient(ILogger<CloudNodeUploadClient> logger, HttpClient httpClient, Uri nodeUri, string accessToken) {
        _logger = logger;
        _httpClient = httpClient;
        _nodeUri = nodeUri;
        _accessToken = accessToken;
    }

    public void Dispose() {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Sends the whole file in one request; the node answers with the id it keeps the file under.
    /// </summary>
    public async Task<FileUploadResult> UploadFileAsync(string targetDirectory, FileUploadInfo fileInfo) {
        var route = "api/cloud-node/files?directory=" + Uri.EscapeDataString(targetDirectory ?? "")
                    + "&name=" + Uri.EscapeDataString(fileInfo.TargetFileName);
        await using var source = File.OpenRead(fileInfo.InputFilePath);
        using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(_nodeUri, route));
        request.Content = new StreamContent(source);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        _logger.LogDebug("Uploading {FileSize:#,0} bytes to the cloud node {NodeUri}", source.Length, _nodeUri);
        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            var reason = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new ServiceException($"The cloud node refused the upload ({(int)response.StatusCode}) {reason}");
        }

        var uploaded = await response.Content.ReadFromJsonAsync(CloudNodeJsonContext.Default.CloudNodeFileResponse).ConfigureAwait(false);
        return new FileUploadResult(uploaded?.Id, targetDirectory, fileInfo.TargetFileName);
    }
}

/// <summary>The node's answer to an upload: the id of the stored file.</summary>
public sealed class CloudNodeFileResponse {
    public string? Id { get; set; }
}

[JsonSerializable(typeof(CloudNodeFileResponse))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class CloudNodeJsonContext : JsonSerializerContext {
}
