/*
 * For events that also carry printer-sync flags, synchronizes printers in a background task;
 * exceptions are logged inside the task.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SynchronizePrintersCallback<T> : ICallback<T>
        where T : IEvent, IPrinterSyncEvent
    {
        private readonly ILogger<SynchronizePrintersCallback<T>> _logger;
        private readonly IPrinterSyncManager _printerManager;

        public SynchronizePrintersCallback(ILogger<SynchronizePrintersCallback<T>> logger, IPrinterSyncManager printerManager)
        {
            _logger = logger;
            _printerManager = printerManager;
        }

        public void Callback(T eventObj)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // When the event asks for it, sync is enabled first, so the synchronization
                    // that follows runs with sync on. If EnableSync throws, the synchronization is
                    // skipped and the error is logged.
                    if (eventObj.SetSyncEnabled)
                    {
                        _printerManager.EnableSync();
                    }
                    // The scheduled-check flag and the silent flag are passed straight through, in
                    // that order.
                    await _printerManager.SynchronizePrintersAsync(
                        eventObj.CheckScheduledFlag,
                        eventObj.IsSilentSync
                    );
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error occured while synchronizing printers");
                }
            });
        }
    }
}
