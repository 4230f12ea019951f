/*
 * Calls the life-cycle service to set up the credential manager on any event of type T; with no
 * null check, the injected service must not be null.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SetupCredentialManagerCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;

        public SetupCredentialManagerCallback(ILifeCycleService lifeCycleService)
        {
            _lifeCycleService = lifeCycleService;
        }

        public void Callback(T eventObj)
        {
            _lifeCycleService.SetupCredentialManager();
        }
    }
}
