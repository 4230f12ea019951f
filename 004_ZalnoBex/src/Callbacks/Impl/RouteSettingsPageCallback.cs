/*
 * For any event, prepares the settings page and then navigates to it.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;
using ZalnoBex.Views;

namespace ZalnoBex.Callbacks.Impl
{
    public class RouteSettingsPageCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly IRouterService _routerService;
        private readonly ISettingsService _settingsService;

        public RouteSettingsPageCallback(IRouterService routerService, ISettingsService settingsService)
        {
            _routerService = routerService;
            _settingsService = settingsService;
        }

        public void Callback(T t)
        {
            // The page is initialised, its flows refreshed and its run button updated before
            // routing, so it already reflects current state when it appears.
            _settingsService.InitSettingsPage();
            _settingsService.RefreshFlows();
            _settingsService.UpdateRunButton();
            _routerService.Route<SettingsPage>();
        }
    }
}
