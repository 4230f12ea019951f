/*
 * Has the life-cycle service set up the tray on any event of type T; a null service turns the call
 * into a no-op.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SetupTrayCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;

        public SetupTrayCallback(ILifeCycleService lifeCycleService)
        {
            _lifeCycleService = lifeCycleService;
        }

        public void Callback(T eventObj)
        {
            _lifeCycleService?.SetupTray();
        }
    }
}
