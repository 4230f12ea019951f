/*
 * Prepares and opens the settings page for any event of type T. It initialises the page, refreshes
 * flows and updates the run button, and only after that routes to SettingsPage.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Services;
using ZalnoBex.Views;

namespace ZalnoBex.Callbacks.Impl
{
    public class RouteSettingsPageCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly IRouterService _routerService;
        private readonly ISettingsService _settingsService;
        private readonly ILogger<RouteSettingsPageCallback<T>> _logger;

        public RouteSettingsPageCallback(IRouterService routerService, ISettingsService settingsService, ILogger<RouteSettingsPageCallback<T>> logger)
        {
            _routerService = routerService;
            _settingsService = settingsService;
            _logger = logger;
        }

        public async void Callback(T eventObj)
        {
            try
            {
                // The steps run in sequence; if one throws, the later ones, including the
                // navigation, are skipped and the error is only logged.
                await _settingsService.InitSettingsPage();
                await _settingsService.RefreshFlows();
                _settingsService.UpdateRunButton();
                await _routerService.Route<SettingsPage>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Opening the settings page failed.");
            }
        }
    }
}
