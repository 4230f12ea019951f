/*
 * On a ResetPrintersEvent, runs the printer reset on the thread pool without waiting for it, so
 * Callback returns immediately. Any exception from the reset is caught inside the task and logged,
 * so it never reaches the code that raised the event.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Event.Impl;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public sealed class ResetPrintersCallback : ICallback<ResetPrintersEvent>
    {
        private readonly ILogger<ResetPrintersCallback> _logger;
        private readonly IPrinterSyncManager _printerManager;

        public ResetPrintersCallback(ILogger<ResetPrintersCallback> logger, IPrinterSyncManager printerManager)
        {
            _logger = logger;
            _printerManager = printerManager;
        }

        public void Callback(ResetPrintersEvent eventObj)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await _printerManager.ResetPrintersAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error occured while resetting printers");
                }
            });
        }
    }
}
