/*
 * Cancels or submits the code view; SubmitCodeEventCallback calls submit.
 */
namespace ZalnoBex.Services
{
    public interface ICodeService
    {
        void CancelCodeView();

        void SubmitCodeView();
    }
}
