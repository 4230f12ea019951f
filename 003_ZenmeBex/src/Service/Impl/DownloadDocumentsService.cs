/*
 * Runs one scan-job synchronisation pass, with a fresh SyncHelper on each call. Failures are
 * logged rather than rethrown, so a failing pass does not fault the caller's task.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Sdk;

namespace ZenmeBex.Service.Impl;

public class DownloadDocumentsService(ILoggerFactory loggerFactory) : IDownloadDocumentsService
{
    private readonly ILoggerFactory                         _loggerFactory  = loggerFactory;

    private readonly ILogger<DownloadDocumentsService>      _logger         
        = loggerFactory.CreateLogger<DownloadDocumentsService>();

    /// <inheritdoc />
    public async Task DownloadDocuments()
    {
        try
        {
            await new SyncHelper(_loggerFactory).ExecuteAsync();
        }
        catch (OAuth2Exception oex)
        {
            _logger.LogError(oex,"OAuth problem");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"Scan job sync failed");
        }
    }
}
