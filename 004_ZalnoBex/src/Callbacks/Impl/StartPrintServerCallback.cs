/*
 * After a successful login, starts the print server once the worker IPC connection has a service
 * config, and skips the start when that config reports a terminal server. The start runs on a
 * thread-pool task. The callback blocks on that task only when the config is already known at call
 * time.
 */
using System;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Ipc.Models;
using ZenmeBex.PrintServer;
using ZalnoBex.Event.Impl;
using ZalnoBex.Ipc;

namespace ZalnoBex.Callbacks.Impl
{
    internal sealed class StartPrintServerCallback : ICallback<LoginSuccessEvent>
    {
        private readonly ILogger<StartPrintServerCallback> _logger;
        private readonly IWorkerIpcConnectionFactory _ipcConnectionFactory;
        private readonly IPrintServer _printServer;

        public StartPrintServerCallback(
            ILogger<StartPrintServerCallback> logger,
            IWorkerIpcConnectionFactory ipcConnectionFactory,
            IPrintServer printServer)
        {
            _logger = logger;
            _ipcConnectionFactory = ipcConnectionFactory;
            _printServer = printServer;
        }

        public void Callback(LoginSuccessEvent eventObj)
        {
            var start = Task.Run(async () =>
            {
                try
                {
                    ServiceConfig? serviceConfig;
                    // Polls the factory's config once per second until it is set. If the config
                    // arrives 3 s after login, this loops about three times before going on.
                    while ((serviceConfig = _ipcConnectionFactory.CurrentServiceConfig) is null)
                    {
                        await Task.Delay(1000);
                    }

                    if (!serviceConfig.IsTerminalServer)
                    {
                        _printServer.StartListening();
                    }
                }
                catch (Exception ex)
                {
                    // Catching here also keeps start.Wait below from rethrowing these failures
                    // wrapped in an AggregateException.
                    _logger.LogError(ex, "Failed to start print server");
                }
            });
            // With the config known the start is waited for, so the server listens before the sync
            // that the sign-in publishes next installs printers that point at it.
            if (_ipcConnectionFactory.CurrentServiceConfig is not null)
            {
                start.Wait();
            }
        }
    }
}
