using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Cancels the code view whenever the subscribed event fires; the sign-in waiting on it ends.
    /// </summary>
    public class CancelCodeViewCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ICodeService _codeService;

        public CancelCodeViewCallback(ICodeService codeService)
        {
            _codeService = codeService;
        }

        public void Callback(T eventObj)
        {
            _codeService.CancelCodeView();
        }
    }
}
