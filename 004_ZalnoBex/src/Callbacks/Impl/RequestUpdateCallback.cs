/*
 * Turns any event of type T into an update request to the life-cycle service without reading the
 * event; a null service makes the call a no-op.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class RequestUpdateCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;

        public RequestUpdateCallback(ILifeCycleService lifeCycleService)
        {
            _lifeCycleService = lifeCycleService;
        }

        public void Callback(T eventObj)
        {
            _lifeCycleService?.RequestUpdate();
        }
    }
}
