/*
 * Saves the configuration through the settings service whenever an event of type T is published; a
 * null service makes the call do nothing.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;
using ZalnoBex.Views;

namespace ZalnoBex.Callbacks.Impl
{
    public class SaveConfigCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ISettingsService _settingsService;

        public SaveConfigCallback(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public void Callback(T eventObj)
        {
            _settingsService?.SaveConfig();
        }
    }
}
