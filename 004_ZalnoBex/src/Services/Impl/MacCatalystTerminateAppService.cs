/*
 * Ends the app by killing its own process at once, without a normal shutdown.
 */
namespace ZalnoBex.Services.Impl;

public class MacCatalystTerminateAppService : ITerminateAppService
{
    public void TerminateApp()
    {
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }
}
