/*
 * On any event of type T, sends the app to the tray only if the login service reports a login; the
 * tray task is discarded, not awaited.
 */
using ZenmeBex.Event;
using ZalnoBex.Helpers;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class TrayOnLoginCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILoginService _loginService;

        public TrayOnLoginCallback(ILoginService loginService)
        {
            _loginService = loginService;
        }

        public void Callback(T eventObj)
        {
            if (_loginService.IsLogged())
            {
                _ = Platforms.ToTrayAsync();
            }
        }
    }
}
