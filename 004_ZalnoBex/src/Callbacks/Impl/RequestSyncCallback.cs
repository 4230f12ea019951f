/*
 * Turns any event of type T into a sync request to the life-cycle service without reading the
 * event; a null service makes the call a no-op.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class RequestSyncCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;

        public RequestSyncCallback(ILifeCycleService lifeCycleService)
        {
            _lifeCycleService = lifeCycleService;
        }

        public void Callback(T eventObj)
        {
            _lifeCycleService?.RequestSync();
        }
    }
}
