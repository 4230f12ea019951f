/*
 * Has the code service submit the code view whenever an event of type T arrives, without reading
 * the event or null-checking the service.
 */
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SubmitCodeEventCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ICodeService _codeService;

        public SubmitCodeEventCallback(ICodeService codeService)
        {
            _codeService = codeService;
        }

        public void Callback(T eventObj)
        {
            _codeService.SubmitCodeView();
        }
    }
}
