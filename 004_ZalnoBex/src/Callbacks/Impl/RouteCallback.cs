/*
 * Sends the router to the route carried by an IRouteEvent, passing the event's Route value through
 * unchanged.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Shapes;
using ZenmeBex.Event;
using ZalnoBex.Services;
using ZalnoBex.Views;

namespace ZalnoBex.Callbacks.Impl
{
    public class RouteCallback<T> : ICallback<T> where T : IRouteEvent
    {
        private readonly IRouterService _routerService;
        private readonly ILogger<RouteCallback<T>> _logger;

        public RouteCallback(IRouterService routerService, ILogger<RouteCallback<T>> logger)
        {
            _routerService = routerService;
            _logger = logger;
        }

        public async void Callback(T eventObj)
        {
            try
            {
                // Any exception from routing is logged with the route value and swallowed, since
                // an async void method has no caller that could catch it.
                await _routerService.Route(eventObj.Route);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Routing to {Route} failed.", eventObj.Route);
            }
        }
    }
}
