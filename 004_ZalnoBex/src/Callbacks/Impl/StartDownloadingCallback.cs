/*
 * For any event type, tells the settings service to start downloading; if the service is null, the
 * call is skipped.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class StartDownloadingCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ISettingsService _settingsService;

        public StartDownloadingCallback(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public void Callback(T t)
        {
            _settingsService?.StartDownloading();
        }
    }
}
