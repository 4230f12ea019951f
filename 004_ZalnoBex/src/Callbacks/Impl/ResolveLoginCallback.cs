/*
 * Asks the life-cycle service to resolve the login state whenever an event of type T arrives; the
 * event itself is not read.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class ResolveLoginCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;
        private readonly ILogger<ResolveLoginCallback<T>> _logger;

        public ResolveLoginCallback(ILifeCycleService lifeCycleService, ILogger<ResolveLoginCallback<T>> logger)
        {
            _lifeCycleService = lifeCycleService;
            _logger = logger;
        }

        /// <summary>
        /// As async void, this returns to the publisher at the first incomplete await, so the
        /// try/catch is the only place a failure is seen; it is logged and dropped.
        /// </summary>
        public async void Callback(T eventObj)
        {
            try
            {
                await _lifeCycleService.ResolveLoginAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Resolving the login state failed.");
            }
        }
    }
}
