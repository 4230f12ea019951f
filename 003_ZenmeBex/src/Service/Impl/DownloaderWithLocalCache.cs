/*
 * Wraps the retrying downloader with an on-disk cache in a folder beneath the driver directory. A
 * cache hit is decided by file name alone and is copied into the driver directory with no network
 * call. A miss downloads through the inner downloader and then stores a copy of the result in the
 * cache.
 */
using System.Net.Http;
using Microsoft.Extensions.Logging;
using ZenmeBex.Data;
using ZenmeBex.Sdk;

namespace ZenmeBex.Service.Impl;

public sealed class DownloaderWithLocalCache(
    HttpClient httpClient,
    IFolderSupplier folderSupplier,
    ILoggerFactory loggerFactory
) : IDownloader
{
    private const string CacheDirName = "dev-download-cache";

    private readonly DownloaderWithRetry _innerDownloader = new(
        httpClient,
        folderSupplier,
        loggerFactory.CreateLogger<DownloaderWithRetry>()
    );

    private readonly IFolderSupplier _folderSupplier = folderSupplier;

    public async Task<DownloaderResult> DownloadFileAsync(
        Uri downloadUrl,
        string fileName,
        IAuthenticationProvider? authProvider = null,
        CancellationToken cancellationToken = default
    )
    {
        var downloadsDir = _folderSupplier.DriverPath;
        var cacheFilePath = Path.Join(downloadsDir, CacheDirName, fileName);

        if (File.Exists(cacheFilePath))
        {
            var downloadedFilePath = Path.Join(downloadsDir, fileName);
            File.Copy(cacheFilePath, downloadedFilePath);
            return new DownloaderResult(downloadedFilePath);
        }

        var result = await _innerDownloader.DownloadFileAsync(
            downloadUrl,
            fileName,
            authProvider,
            cancellationToken
        );

        // Creates the cache folder on the first miss, because File.Copy does not create missing
        // directories; overwrite replaces an older cached copy.
        Directory.CreateDirectory(Path.Join(downloadsDir, CacheDirName));
        File.Copy(result.Path, cacheFilePath, overwrite: true);

        return result;
    }
}
