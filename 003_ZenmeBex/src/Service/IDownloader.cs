using ZenmeBex.Data;
using ZenmeBex.Sdk;

namespace ZenmeBex.Service;

/// <summary>
/// Downloads a file from the cloud into the driver folder.
/// </summary>
public interface IDownloader
{
    Task<DownloaderResult> DownloadFileAsync(Uri downloadUrl, string fileName,
        IAuthenticationProvider? authProvider = null, CancellationToken cancellationToken = default);
}
