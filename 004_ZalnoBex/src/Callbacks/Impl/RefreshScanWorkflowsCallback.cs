using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Lists the scan workflows from the cloud again whenever the subscribed event fires; async void
    /// matches the void callback signature, so failures are only logged.
    /// </summary>
    public class RefreshScanWorkflowsCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ISettingsService _settingsService;
        private readonly ILogger<RefreshScanWorkflowsCallback<T>> _logger;

        public RefreshScanWorkflowsCallback(ISettingsService settingsService, ILogger<RefreshScanWorkflowsCallback<T>> logger)
        {
            _settingsService = settingsService;
            _logger = logger;
        }

        public async void Callback(T eventObj)
        {
            try
            {
                await _settingsService.RefreshFlows();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Refreshing the scan workflows failed.");
            }
        }
    }
}
