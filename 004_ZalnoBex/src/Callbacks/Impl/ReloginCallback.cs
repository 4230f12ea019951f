using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Signs the stored user in again; async void matches the callback signature, so failures are
    /// only logged.
    /// </summary>
    public class ReloginCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILoginService _loginService;
        private readonly ILogger<ReloginCallback<T>> _logger;

        public ReloginCallback(ILoginService loginService, ILogger<ReloginCallback<T>> logger)
        {
            _loginService = loginService;
            _logger = logger;
        }

        public async void Callback(T eventObj)
        {
            try
            {
                await _loginService.Relogin();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Relogin failed.");
            }
        }
    }
}
