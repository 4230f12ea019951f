/*
 * Two callbacks control whether the print queue is visible: a sign-out event hides it and a
 * print-queue event shows it.
 */
using ZenmeBex.Event;
using ZalnoBex.Event.Impl;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Hides the queue on sign-out; nothing in the event's data is read.
    /// </summary>
    internal sealed class HidePrintQueueCallback : ICallback<ZalnoBex.Event.Impl.SignOutEvent>
    {
        private readonly IPrintQueueService _printQueueService;

        public HidePrintQueueCallback(IPrintQueueService printQueueService)
        {
            _printQueueService = printQueueService;
        }

        /// <summary>
        /// SignOutEvent here is the ZalnoBex.Event.Impl type named in the base interface.
        /// </summary>
        public void Callback(SignOutEvent t)
        {
            _printQueueService.HidePrintQueue();
        }
    }

    /// <summary>
    /// Shows the print queue for each PrintQueueEvent; the event's contents are not read.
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
