/*
 * Downloads a file into the driver folder with up to three attempts. One file stream, opened once,
 * is shared by every attempt. Each retry asks only for the bytes after those already written,
 * using an HTTP Range header, and the request is authenticated when a provider is given. The body
 * is streamed through a DownloaderSession. HTTP and I/O failures are logged and retried. On the
 * last attempt, or once cancellation is requested, the exception propagates.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ZenmeBex.Data;
using ZenmeBex.Sdk;

namespace ZenmeBex.Service.Impl;

/// <summary>
/// Downloads a file into the driver folder, resuming from the bytes already written when the
/// connection breaks, up to <see cref="MaxAttempts"/> attempts.
/// </summary>
public sealed class DownloaderWithRetry(
    HttpClient httpClient,
    IFolderSupplier folderSupplier,
    ILogger<DownloaderWithRetry> logger
) : IDownloader
{
    private const int MaxAttempts = 3;
    private const int BufferSize = 81920;

    public async Task<DownloaderResult> DownloadFileAsync(
        Uri downloadUrl,
        string fileName,
        IAuthenticationProvider? authProvider = null,
        CancellationToken cancellationToken = default
    )
    {
        // FileMode.Create truncates any earlier file of that name, so each call starts from an
        // empty file.
        var filePath = Path.Join(folderSupplier.DriverPath, fileName);
        await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        var session = new DownloaderSession(fileStream, BufferSize);

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                // After an attempt that wrote 4096 bytes before breaking, the next request asks
                // for bytes=4096-. The first attempt sends no Range header.
                if (session.BytesWritten > 0)
                {
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(session.BytesWritten, null);
                }
                if (authProvider is not null)
                {
                    await authProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
                }

                using var response = await httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                // Non-success statuses throw HttpRequestException, which the catch filter treats
                // as retryable.
                response.EnsureSuccessStatusCode();

                // A server that ignores the range sends the whole file again.
                var resetPosition = response.StatusCode != System.Net.HttpStatusCode.PartialContent;
                await using var downloadStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await session.CopyToFileAsync(downloadStream, resetPosition, cancellationToken).ConfigureAwait(false);
                await fileStream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Sets the file length to the byte count the session reports, so the file on disk
                // ends exactly where the last copy stopped.
                fileStream.SetLength(session.BytesWritten);
                return new DownloaderResult(filePath);
            }
            catch (Exception ex) when (attempt < MaxAttempts && ex is HttpRequestException or IOException
                                           && !cancellationToken.IsCancellationRequested)
            {
                // Reached only for HttpRequestException or IOException on attempts 1 and 2 without
                // cancellation, after which the loop tries again. On attempt 3 the filter fails
                // and the exception leaves the method.
                logger.LogWarning(ex, "Download of {Url} failed, attempt {Attempt} of {MaxAttempts}", downloadUrl, attempt, MaxAttempts);
            }
        }
    }
}
