/*
 * Declares one synchronous call that terminates the app.
 */
namespace ZalnoBex.Services;

public interface ITerminateAppService
{
    void TerminateApp();
}
