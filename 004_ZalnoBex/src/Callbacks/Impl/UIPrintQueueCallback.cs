using ZenmeBex.Event;
using ZalnoBex.Event.Impl;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Hides the print queue on sign-out.
    /// </summary>
    internal sealed class HidePrintQueueCallback : ICallback<ZalnoBex.Event.Impl.SignOutEvent>
    {
        private readonly IPrintQueueService _printQueueService;

        public HidePrintQueueCallback(IPrintQueueService printQueueService)
        {
            _printQueueService = printQueueService;
        }

        /// <summary>
        /// SignOutEvent here is the ZalnoBex.Event.Impl type named in the base interface. Sign-out
        /// ends on a background task, and the window is closed on the main thread.
        /// </summary>
        public void Callback(SignOutEvent eventObj)
        {
            MainThread.BeginInvokeOnMainThread(_printQueueService.HidePrintQueue);
        }
    }

    /// <summary>
    /// Shows the print queue whenever a PrintQueueEvent arrives.
    /// </summary>
    internal sealed class ShowPrintQueueCallback : ICallback<PrintQueueEvent>
    {
        private readonly IPrintQueueService _printQueueService;

        public ShowPrintQueueCallback(IPrintQueueService printQueueService)
        {
            _printQueueService = printQueueService;
        }

        public void Callback(PrintQueueEvent eventObj)
        {
            _printQueueService.ShowPrintQueue();
        }
    }
}
