/*
 * Turns sync lifecycle and log callbacks into changes on a view model. Each start, finish or abort
 * sets the title text and the running flag, and messages build up in a single log string. Starting
 * a run replaces the log with fresh text, while every other callback appends a line to it.
 */
using ZalnoBex.ViewModels;
using ZenmeBex.JobSync.Core;

namespace ZalnoBex.Services.Impl
{
    /// <summary>
    /// Implements progress/log/UI-state callbacks on a <see cref="SynchronizationViewModel"/>.
    /// </summary>
    public sealed class PrinterSyncProgressHandler : IPrinterSyncProgressHandler
    {
        private readonly SynchronizationViewModel _synchronizationViewModel;

        public PrinterSyncProgressHandler(SynchronizationViewModel synchronizationViewModel)
        {
            _synchronizationViewModel = synchronizationViewModel;
        }

        public void OnSyncStarted()
        {
            SetTitle("Running");
            // The base URI is read from CredentialManager when the run starts, so the message
            // names whichever server the credentials point at right then.
            SetMessage($"Attempting printer synchronization from {CredentialManager.BaseUri}\n");
            SetSyncRunning(true);
        }

        /// <summary>
        /// Works like the parameterless start, but the caller supplies the opening log text; it
        /// replaces the log as given, with no newline added.
        /// </summary>
        public void OnSyncStarted(string message)
        {
            SetTitle("Running");
            SetMessage(message);
            SetSyncRunning(true);
        }

        public void OnSyncCompletedSuccessfully()
        {
            SetTitle("Finished");
            AddMessage("Printer synchronization completed...");
            SetSyncRunning(false);
        }

        public void OnSyncAborted(string reason)
        {
            SetTitle("Aborted");
            AddMessage("Printers synchronization aborted...\r\nReason: " + reason);
            SetSyncRunning(false);
        }

        /// <summary>
        /// Ends a run that had nothing to do; the log keeps what was written.
        /// </summary>
        public void OnSyncFinished()
        {
            // Unlike the completed and aborted callbacks, this one adds no message.
            SetTitle("Finished");
            SetSyncRunning(false);
        }

        /// <summary>
        /// LogProgress, LogSuccess and LogError all append in the same way, so the log text carries
        /// no marker of its level.
        /// </summary>
        public void LogProgress(string message)
        {
            AddMessage(message);
        }

        public void LogSuccess(string message)
        {
            AddMessage(message);
        }

        public void LogError(string message)
        {
            AddMessage(message);
        }

        private void SetSyncRunning(bool isRunning) => _synchronizationViewModel.IsRunning = isRunning;
        private void SetTitle(string title) => _synchronizationViewModel.SynchronizationTitle = title;
        /// <summary>
        /// Reads the whole current log and writes back the joined text; for example, log "A\n" plus
        /// message "B" becomes "A\nB\n".
        /// </summary>
        private void AddMessage(string message) => SetMessage(_synchronizationViewModel.SynchronizationLog + message + "\n");
        private void SetMessage(string message) => _synchronizationViewModel.SynchronizationLog = message;
    }
}
