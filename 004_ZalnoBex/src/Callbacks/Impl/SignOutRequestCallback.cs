/*
 * On a sign-out request, uninstalls printers with isSigningOut set to true on a thread-pool task,
 * so the callback returns before the uninstall finishes.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    public class SignOutRequestCallback : ICallback<SignOutRequestEvent>
    {
        private readonly ILogger<SignOutRequestCallback> _logger;
        private readonly IPrinterSyncManager _printerSyncManager;

        public SignOutRequestCallback(ILogger<SignOutRequestCallback> logger, IPrinterSyncManager printerSyncManager)
        {
            _logger = logger;
            _printerSyncManager = printerSyncManager;
        }

        public void Callback(SignOutRequestEvent ev)
        {
            // The task is discarded and never awaited; the catch inside it is what logs any
            // failure, since nothing else observes the task's exception.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _printerSyncManager.UninstallPrintersAsync(isSigningOut: true);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error encountered while uninstalling printers");
                }
            });
        }
    }
}
