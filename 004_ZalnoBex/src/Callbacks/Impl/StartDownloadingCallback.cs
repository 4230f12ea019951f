/*
 * Calls the settings service's StartDownloading for any event of type T; the callback reads no
 * data from the event.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class StartDownloadingCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ISettingsService _settingsService;
        private readonly ILogger<StartDownloadingCallback<T>> _logger;

        public StartDownloadingCallback(ISettingsService settingsService, ILogger<StartDownloadingCallback<T>> logger)
        {
            _settingsService = settingsService;
            _logger = logger;
        }

        public async void Callback(T eventObj)
        {
            // Any exception from the await is logged and swallowed here, because an async void
            // method has no caller that could catch it.
            try
            {
                await _settingsService.StartDownloading();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Starting or stopping the download failed.");
            }
        }
    }
}
