using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZalnoBex.Services;
using ZalnoBex.ViewModels;
using ZalnoBex.Views;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Puts a job whose printer or destination is unavailable in front of the user: the job joins
    /// the unavailable page's queue, and the window shows that page.
    /// </summary>
    internal sealed class ForceUnavailableCallback : ICallback<ForceUnavailableEvent>
    {
        private readonly ILogger<ForceUnavailableCallback> _logger;
        private readonly UnavailableViewModel _viewModel;
        private readonly IRouterService _routerService;

        public ForceUnavailableCallback(ILogger<ForceUnavailableCallback> logger, UnavailableViewModel viewModel,
            IRouterService routerService)
        {
            _logger = logger;
            _viewModel = viewModel;
            _routerService = routerService;
        }

        /// <summary>
        /// The event comes from the print queue's thread; the view model's properties are bound to
        /// the page, so the job is enqueued on the main thread. Failures are only logged.
        /// </summary>
        public async void Callback(ForceUnavailableEvent eventObj)
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(() => _viewModel.EnqueueJobAsync(eventObj.Item, eventObj.Resolver));
                await _routerService.Route<UnavailablePage>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to show the unavailable page for job {JobName}", eventObj.Item.FileInfo.DisplayName);
            }
        }
    }
}
