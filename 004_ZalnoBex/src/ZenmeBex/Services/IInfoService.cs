/*
 * Writes information about the application to the log.
 */
namespace ZenmeBex.Services
{
    public interface IInfoService
    {
        void LogAppInfo();
    }
}
