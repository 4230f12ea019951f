/*
 * Stops the print server's listener on any event of type T, synchronously on the thread that calls
 * Callback.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.PrintServer;

namespace ZalnoBex.Callbacks.Impl
{
    public class StopPrintServerCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILogger<StopPrintServerCallback<T>> _logger;
        private readonly IPrintServer _printServer;

        public StopPrintServerCallback(ILogger<StopPrintServerCallback<T>> logger, IPrintServer printServer)
        {
            _logger = logger;
            _printServer = printServer;
        }

        public void Callback(T eventObj)
        {
            try
            {
                // A failure to stop is logged and not rethrown, so the exception never reaches the
                // caller of Callback.
                _printServer.StopListening();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop print server");
            }
        }
    }
}
