/*
 * Opens the worker IPC connection when the start event arrives. The attempt runs on a thread-pool
 * task, so the callback returns at once and never blocks the publisher. Failures are only logged.
 */
using ZenmeBex.Ipc.Exceptions;
using ZenmeBex.Event;
using Microsoft.Extensions.Logging;
using ZalnoBex.Event.Impl;
using ZalnoBex.Ipc;

namespace ZalnoBex.Callbacks.Impl
{
    internal sealed class InitializeServiceConnectionCallback : ICallback<StartEvent>
    {
        private readonly ILogger<InitializeServiceConnectionCallback> _logger;
        private readonly IWorkerIpcConnectionFactory _ipcConnectionFactory;


        public InitializeServiceConnectionCallback(
            ILogger<InitializeServiceConnectionCallback> logger,
            IWorkerIpcConnectionFactory ipcConnectionFactory
        )
        {
            _logger = logger;
            _ipcConnectionFactory = ipcConnectionFactory;
        }

        public void Callback(StartEvent eventObj)
        {
            // The task is discarded and never awaited, so the catch blocks inside it are the only
            // place its exceptions are observed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _ipcConnectionFactory.ConnectAsync();
                }
                catch (IpcServerNotAvailableException)
                {
                    // An unavailable server is an expected case and logs at information level,
                    // while any other error logs as an error.
                    _logger.LogInformation("Service not running");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to initialize service connection");
                }
            });
        }
    }
}
