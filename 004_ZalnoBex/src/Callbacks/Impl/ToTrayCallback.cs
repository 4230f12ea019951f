/*
 * Minimises the app to the tray on any event of type T by running Platforms.ToTrayAsync on the
 * main thread.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZalnoBex.Helpers;

namespace ZalnoBex.Callbacks.Impl
{
    public class ToTrayCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILogger<ToTrayCallback<T>> _logger;

        public ToTrayCallback(ILogger<ToTrayCallback<T>> logger)
        {
            _logger = logger;
        }

        public async void Callback(T eventObj)
        {
            try
            {
                // The window belongs to the UI thread; events may come from any thread.
                await MainThread.InvokeOnMainThreadAsync(Platforms.ToTrayAsync);
            }
            catch (Exception ex)
            {
                // Errors from the main-thread call are logged and swallowed, as async void leaves
                // no caller to see them.
                _logger.LogError(ex, "Failed to minimise to tray.");
            }
        }
    }
}
