/*
 * Declares synchronous calls to show and to hide a print queue.
 */
namespace ZalnoBex.Services;

public interface IPrintQueueService {
    void ShowPrintQueue();
    void HidePrintQueue();
}
