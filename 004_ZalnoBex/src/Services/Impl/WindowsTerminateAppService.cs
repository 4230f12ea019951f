/*
 * Ends the app by killing the current process immediately.
 */
using System.Diagnostics;

namespace ZalnoBex.Services.Impl
{
    public class WindowsTerminateAppService : ITerminateAppService
    {
        public void TerminateApp()
        {
            Process.GetCurrentProcess().Kill();
        }
    }
}
