/*
 * Uploads a local file to a Microsoft Graph drive in chunks. UploadFileAsync first picks the drive
 * owner route (a SharePoint site looked up with a GET, a given user, or the signed-in account),
 * then opens an upload session with a POST and sends the file through PUT requests of up to
 * ChunkSize bytes to the session URL. The Graph GET and POST carry the token's Authorization
 * header; the chunk PUTs go to the session URL without it. Each chunk is tried up to
 * MaxUploadAttempts times on transport errors or cancellation, and the stored item's id comes from
 * the answer to the last chunk.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using ZenmeBex.Model;
using ZenmeBex.Model.Destinations.OneDrive;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;
using Microsoft.Extensions.Logging;

namespace ZenmeBex.FileDelivery.Impl;

public class SitedOneDriveUploadClient: IUploadClient {
    private static readonly Uri _oneDriveUri = new("https://graph.microsoft.com");

    /// <summary>
    /// 327680 * 50 is 16,384,000 bytes, so every chunk except the last is a whole multiple of
    /// 327,680 bytes.
    /// </summary>
    private const Int32 ChunkSize = 327680 * 50; // 16MB
    private const Int32 MaxUploadAttempts = 3;

    private readonly ILogger<SitedOneDriveUploadClient> _logger;
    private readonly PersonalDestToken _token;
    private readonly HttpClient _httpClient;
    

    public SitedOneDriveUploadClient(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory, PersonalDestToken token)
        : this(loggerFactory.CreateLogger<SitedOneDriveUploadClient>(), httpClientFactory, token) {
    }

    public SitedOneDriveUploadClient(ILogger<SitedOneDriveUploadClient> logger, IHttpClientFactory httpClientFactory, PersonalDestToken token) {
        _logger = logger;
        _token = token;
        // With BaseAddress set, the relative "/v1.0/..." endpoints resolve against the Graph host,
        // while the absolute session URI used for chunks ignores it.
        _httpClient = httpClientFactory.CreateClient();
        _httpClient.BaseAddress = _oneDriveUri;
    }

    /// <summary>
    /// Disposes the HttpClient created in the constructor, so the instance cannot upload
    /// afterwards.
    /// </summary>
    public void Dispose() {
        _httpClient.Dispose();
    }

    /// <summary>
    /// The route must be resolved before the upload URL is built; the returned id is null for an
    /// empty file, because no chunk is sent then.
    /// </summary>
    public async Task<FileUploadResult> UploadFileAsync(string targetDirectory, FileUploadInfo fileInfo) {
        var siteSubroute = await ResolveSiteSubroute();
        var fileId = await PostFileChunkedQuery(fileInfo, targetDirectory, siteSubroute);
        return new FileUploadResult(fileId, targetDirectory, fileInfo.TargetFileName);
    }

    /// <summary>
    /// Resolves the Graph API site subroute based on token configuration.
    /// Priority: Site (SharePoint) > UserId (Users) > default (/me).
    /// </summary>
    private async Task<string> ResolveSiteSubroute() {
        // Without a Site, UserId decides: UserId "abc" gives "users/abc", and an empty one gives
        // "me".
        if (string.IsNullOrEmpty(_token.Site)) {
            return !string.IsNullOrEmpty(_token.UserId) 
                ? $"users/{_token.UserId}" 
                : "me";
        }

        // SharePoint site - resolve via API
        var endpoint = $"/v1.0/sites/{_token.Hostname}:{_token.Site}";
        // The Hostname and Site pair is looked up once per upload, and the returned site Id
        // becomes the route, such as "sites/{id}".
        var oneDriveSite = await this.GetQuery<OneDriveSite>(endpoint);
        return $"sites/{oneDriveSite.Id}";
    }

    #region Low level operation

    /// <summary>
    /// Create OneDrive upload endpoint URL that uploads a file by chunks to given directory.
    /// </summary>
    /// <param name="directoryPath">Directory path starting right after drive.</param>
    /// <param name="fileName">Name of file to be created in the directory.</param>
    /// <param name="siteSubroute">Resolved site subroute (e.g., "me" or "sites/{site-id}").</param>
    /// <returns>URL representing the endpoint.</returns>
    private static string CreatePostFileChunkedUrl(string? directoryPath, string fileName, string siteSubroute) {
        var sb = new StringBuilder();

        // Example: directory "Scans\Team A" and file "a.pdf" give
        // "/v1.0/me/drive/root:/Scans/Team%20A/a.pdf:/createUploadSession".
        sb.Append("/v1.0/").Append(siteSubroute).Append("/drive/root:");
        if (string.IsNullOrEmpty(directoryPath)) {
            sb.Append('/'); // directory not given -> root folder
        } else {
            // directory path has to start with '/' or '\'
            switch (directoryPath[0]) {
                case '/':
                case '\\':
                    break;
                default:
                    sb.Append('/');
                    break;
            }

            // startIndex limits the backslash replacement below to the appended path, leaving the
            // route before it untouched.
            var startIndex = sb.Length;
            // Each name is escaped for the URL; only its separators stay as they are.
            var escapedPath = Uri.EscapeDataString(directoryPath).Replace("%2F", "/").Replace("%5C", "\\");
            sb.Append(escapedPath);
            // escapedPath.Length matches exactly what was appended, so every backslash in the path
            // becomes '/'.
            sb.Replace('\\', '/', startIndex, escapedPath.Length);

            // A trailing separator makes the file name a child of the folder, and a path already
            // ending in a separator is not given a second one.
            if (sb[^1] != '/') {
                sb.Append('/');
            }
        }

        // The file name is escaped as a whole, so a '/' inside it becomes %2F and does not create
        // a folder.
        sb.Append(Uri.EscapeDataString(fileName)).Append(":/createUploadSession");
        return sb.ToString();
    }

    /// <summary>
    /// Sends an authenticated GET and reads the body with T's JSON type info; a non-success status
    /// is turned into an exception by CreateExceptionAsync.
    /// </summary>
    private async Task<T> GetQuery<T>(string endpoint) where T : IJsonSerializable<T> {
        using var requestMessage = new HttpRequestMessage(HttpMethod.Get, endpoint);

        EnrichWithIdentity(requestMessage);
        using var responseMessage = await _httpClient.SendAsync(requestMessage);

        if (responseMessage.IsSuccessStatusCode) {
            var response = await responseMessage.Content.ReadFromJsonAsync(T.TypeInfo);
            return response!;
        }
        else {
            throw await CreateExceptionAsync(responseMessage);
        }
    }

    /// <summary>
    /// Same as GetQuery, but posts the payload serialized with S's type info and reads the answer
    /// as T.
    /// </summary>
    private async Task<T> PostQuery<S, T>(string endpoint, S payload)
            where S : IJsonSerializable<S>
            where T : IJsonSerializable<T> {
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint);

        requestMessage.Content = JsonContent.Create(payload, S.TypeInfo);
        EnrichWithIdentity(requestMessage);
        using var responseMessage = await _httpClient.SendAsync(requestMessage);

        if (responseMessage.IsSuccessStatusCode) {
            var response = await responseMessage.Content.ReadFromJsonAsync(T.TypeInfo);
            return response!;
        }
        else {
            throw await CreateExceptionAsync(responseMessage);
        }
    }

    

    /// <returns>The id of the uploaded item, which Graph sends with its answer to the last chunk.</returns>
    private async Task<string?> PostFileChunkedQuery(FileUploadInfo fileInfo, string uploadDirectoryPath, string siteSubroute) {
        // The pooled array may be longer than ChunkSize, so every read asks for at most ChunkSize
        // bytes; the finally block returns it to the pool.
        var buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
        var source = File.OpenRead(fileInfo.InputFilePath);
        var fileSize = source.Length;
        try {
            _logger.LogDebug("Upload length: {FileSize:#,0}", fileSize);
            var fileName = fileInfo.TargetFileName;
            var request = new UploadSessionRequest {
                Name = fileName,
                FileSize = fileSize
            };
            var endpoint = CreatePostFileChunkedUrl(uploadDirectoryPath, fileName, siteSubroute);
            // The session answer supplies the absolute URL that all chunk PUTs go to.
            var response = await this.PostQuery<UploadSessionRequest, UploadSessionResponse>(endpoint, request);
            var uploadUri = new Uri(response.UploadUrl!);
            string? fileId = null;

            // Example: a 40,000,000-byte file is sent at positions 0, 16,384,000 and 32,768,000,
            // and the last read brings 7,232,000 bytes.
            for (var position = 0L; position < fileSize; position += ChunkSize) {
                var byteCount = await source.ReadAsync(buffer, 0, ChunkSize);
                _logger.LogDebug("Position: {ByteCount:#,0} ({Position:#,0})", byteCount, position);
                fileId = await PutChunkQuery(uploadUri, buffer, byteCount, position, fileSize);
            }
            return fileId;
        } finally {
            source.Dispose();
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Sends one chunk with Content-Range covering bytes position to position + chunkLength - 1 of
    /// totalLength, such as "bytes 0-16383999/40000000" for the first chunk above.
    /// </summary>
    private async Task<string?> PutChunkQuery(Uri uploadUri, byte[] chunk, Int32 chunkLength, Int64 position, Int64 totalLength) {
        var uploadTries = 0;
        var trackedExceptions = new List<Exception>();
        while (uploadTries < MaxUploadAttempts) {
            uploadTries++;
            // The content and request are built anew on each attempt, because an
            // HttpRequestMessage cannot be sent twice.
            using var content = new ByteArrayContent(chunk, 0, chunkLength);

            content.Headers.ContentLength = chunkLength;
            content.Headers.ContentRange = new ContentRangeHeaderValue(position, position + chunkLength - 1, totalLength);

            using var requestMessage = new HttpRequestMessage(HttpMethod.Put, uploadUri);
            requestMessage.Content = content;

            try {
                using var responseMessage = await _httpClient.SendAsync(requestMessage);
                if (responseMessage.IsSuccessStatusCode) {
                    // 202 Accepted asks for the next chunk; the last one is answered with the item.
                    return responseMessage.StatusCode == HttpStatusCode.Accepted
                        ? null
                        : (await responseMessage.Content.ReadFromJsonAsync(DriveFileResponse.TypeInfo))?.Id;
                }

                // This plain Exception reaches the catch below and is not retried, so an error
                // status ends the upload after one attempt.
                throw await CreateExceptionAsync(responseMessage);
            } catch (Exception ex) {
                trackedExceptions.Add(ex);
                // Only transport errors and timeouts or cancellations are retried, up to
                // MaxUploadAttempts tries in all.
                if (ex is HttpRequestException or OperationCanceledException) {
                    continue;
                }

                break;
            }
        }

        // A single failure is passed on as it is; three timeouts, for example, become an
        // AggregateException holding all three.
        var lastException = trackedExceptions.Count == 1
            ? trackedExceptions[0]
            : new AggregateException(trackedExceptions.ToArray());

        // Every failed chunk surfaces as a TaskCanceledException, with the real cause as its inner
        // exception.
        throw new TaskCanceledException("File upload failed", lastException);
    }

    /// <summary>
    /// A JSON error body yields Graph's code and message; otherwise the text holds the status
    /// number and reason, such as "404 Not Found".
    /// </summary>
    private static async Task<Exception> CreateExceptionAsync(HttpResponseMessage responseMessage) {
        if (responseMessage.Content.Headers.ContentType?.MediaType == "application/json") {
            var errorString = await responseMessage.Content.ReadAsStringAsync();
            var errorResponse = JsonSerializer.Deserialize(errorString, GraphErrorResponse.TypeInfo);
            if (errorResponse?.Error is { } innerError) {
                return new Exception($"Upload failed with code {innerError.Code} - {innerError.Message}");
            }
        }

        return new Exception($"Upload failed with status code {(int)responseMessage.StatusCode} {responseMessage.ReasonPhrase}");
    }

    private void EnrichWithIdentity(HttpRequestMessage httpRequestMessage) {
        // The token's TokenType serves as the scheme and AccessToken as the credential.
        httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(_token.TokenType!, _token.AccessToken);
    }

    #endregion
}
