/*
 * For any event, sets up the config manager through the lifecycle service, then initialises the
 * settings page. The lifecycle call is skipped when that service is null; the settings call has no
 * such guard and always runs second.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SetupConfigManagerCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;
        private readonly ISettingsService _settingsService;

        public SetupConfigManagerCallback(ILifeCycleService lifeCycleService, ISettingsService settingsService)
        {
            _lifeCycleService = lifeCycleService;
            _settingsService = settingsService;
        }

        public void Callback(T t)
        {
            _lifeCycleService?.SetupConfigManager();
            _settingsService.InitSettingsPage();
        }
    }
}
