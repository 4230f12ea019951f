using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Signs the user out (token, configuration and remembered e-mail) whenever the subscribed
    /// event fires.
    /// </summary>
    public class LogoutUserCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILoginService _loginService;

        public LogoutUserCallback(ILoginService loginService)
        {
            _loginService = loginService;
        }

        public void Callback(T eventObj)
        {
            _loginService.Logout();
        }
    }
}
