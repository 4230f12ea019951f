using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Service;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Downloads the scanned documents on a thread-pool task whenever the subscribed event fires
    /// (the downloader task raises it every minute). One run at a time: an event that comes while
    /// the last run is still going is skipped.
    /// </summary>
    public class DownloadDocumentsCallback<T> : ICallback<T> where T : IEvent
    {
        /// <summary>
        /// Static, as the event bus makes a new callback for each event.
        /// </summary>
        private static readonly SemaphoreSlim Running = new(1, 1);

        private readonly ILogger<DownloadDocumentsCallback<T>> _logger;
        private readonly IDownloadDocumentsService _downloadDocumentsService;

        public DownloadDocumentsCallback(ILogger<DownloadDocumentsCallback<T>> logger, IDownloadDocumentsService downloadDocumentsService)
        {
            _logger = logger;
            _downloadDocumentsService = downloadDocumentsService;
        }

        public void Callback(T eventObj)
        {
            if (!Running.Wait(0))
            {
                _logger.LogInformation("The last document download is still running; this one is skipped.");
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await _downloadDocumentsService.DownloadDocuments();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error occured while downloading documents");
                }
                finally
                {
                    Running.Release();
                }
            });
        }
    }
}
