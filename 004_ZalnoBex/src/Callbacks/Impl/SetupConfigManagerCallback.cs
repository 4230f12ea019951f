/*
 * Sets up the config manager through the life-cycle service and then initialises the settings
 * page, in that order, when an event of type T arrives.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SetupConfigManagerCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;
        private readonly ISettingsService _settingsService;
        private readonly ILogger<SetupConfigManagerCallback<T>> _logger;

        public SetupConfigManagerCallback(ILifeCycleService lifeCycleService, ISettingsService settingsService, ILogger<SetupConfigManagerCallback<T>> logger)
        {
            _lifeCycleService = lifeCycleService;
            _settingsService = settingsService;
            _logger = logger;
        }

        public async void Callback(T eventObj)
        {
            try
            {
                // A null life-cycle service skips only this step, and the settings page is still
                // initialised. A throw from either step is logged and swallowed, since async void
                // leaves no caller to receive it.
                _lifeCycleService?.SetupConfigManager();
                await _settingsService.InitSettingsPage();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Setting up the configuration failed.");
            }
        }
    }
}
