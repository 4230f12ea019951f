/*
 * Asks the terminate-app service to end the app on any event of type T; the null-conditional call
 * does nothing if the service is null.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class TerminateAppCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ITerminateAppService _terminateAppService;

        public TerminateAppCallback(ITerminateAppService terminateAppService)
        {
            _terminateAppService = terminateAppService;
        }

        public void Callback(T eventObj)
        {
            _terminateAppService?.TerminateApp();
        }
    }
}
