/*
 * Closes the code entry view held by the login service, either cancelled with false or submitted
 * with the entered code, clearing the shared view model's code on the way.
 */
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;

namespace ZalnoBex.Services.Impl
{
    public class CodeService : ICodeService
    {
        private readonly ZalnoBex.ViewModels.CodeViewModel _codeViewModel;
        private readonly ILoginService _loginService;

        public CodeService(ViewModels.CodeViewModel codeViewModel, ILoginService loginService)
        {
            _codeViewModel = codeViewModel;
            _loginService = loginService;
        }

        public void CancelCodeView()
        {
            if (_loginService?.CodeViewInstance != null)
            {
                try
                {
                    _loginService.CodeViewInstance.Close(false);

                }
                catch (Exception)
                {

                    // If closing fails, the stored view reference is dropped so later calls skip
                    // it; the code is still cleared below.
                    _loginService.CodeViewInstance = null;
                }

                _codeViewModel.Code = "";
            }
        }

        public void SubmitCodeView()
        {
            var code = _codeViewModel.Code;
            // The code is captured before the field is emptied, so the value passed to Close is
            // the one the user entered.
            _codeViewModel.Code = "";
            _loginService?.CodeViewInstance?.Close(code);
        }
    }
}
