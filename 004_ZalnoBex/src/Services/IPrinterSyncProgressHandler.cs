/*
 * Receives callbacks through a printer sync's life: start, success, abort with a reason, finish,
 * and progress, success or error log messages.
 */
namespace ZalnoBex.Services;

public interface IPrinterSyncProgressHandler {
    void OnSyncStarted();
    void OnSyncStarted(string message);
    void OnSyncCompletedSuccessfully();
    void OnSyncAborted(string reason);
    void OnSyncFinished();
    void LogProgress(string message);
    void LogSuccess(string message);
    void LogError(string message);
}
