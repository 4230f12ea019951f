using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipp;
using ZenmeBex.JobSync.Core;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Service.Exc;
using ZenmeBex.Services.Impl;
using ZalnoBex.Ipc;

namespace ZalnoBex.Services.Impl
{
    /// <summary>
    /// Service-backed <see cref="IPrinterInstaller"/>. Forwards printer operations to the elevated
    /// worker over the IPC connection and hands install scopes to <see cref="ISystemPrinterManager"/>.
    /// </summary>
    internal sealed class ServicePrinterInstaller : IPrinterInstaller
    {
        private readonly IElevatedPrinterOperations _elevatedOps;
        private readonly ISystemPrinterManager _systemPrinterManager;
        private readonly IIppPrinterCache _ippPrinterCache;
        private readonly IPrinterRepo _printerRepo;
        private readonly IPrinterSyncProgressHandler _progressHandler;
        private readonly ServiceConfig _serviceConfig;
        private readonly Uri _baseUri;
        private readonly ILogger _logger;

        public ServicePrinterInstaller(
            IWorkerIpcConnection connection,
            ISystemPrinterManager systemPrinterManager,
            IIppPrinterCache ippPrinterCache,
            IPrinterRepo printerRepo,
            IPrinterSyncProgressHandler progressHandler,
            Uri baseUri,
            ILogger logger)
        {
            _elevatedOps = new WorkerIpcPrinterOperations(connection);
            _serviceConfig = connection.ServiceConfig;
            _systemPrinterManager = systemPrinterManager;
            _ippPrinterCache = ippPrinterCache;
            _printerRepo = printerRepo;
            _progressHandler = progressHandler;
            _baseUri = baseUri;
            _logger = logger;
        }

        /// <summary>
        /// Each scope starts its own elevated session; a refused begin throws before any scope
        /// exists.
        /// </summary>
        public async Task<IPrinterInstallScope> BeginAsync(CancellationToken cancellationToken)
        {
            var ack = await _elevatedOps.BeginSyncAsync(cancellationToken);
            if (!ack.Success)
            {
                throw new InvalidOperationException(ack.ErrorMessage ?? "Failed to begin printer sync");
            }

            // Passes the driver ids the worker reports as installed, so the scope knows which
            // drivers are already present. The app's own record of its printers, which its print
            // server and print queue read, follows what the worker installs and removes.
            return new ServicePrinterInstallScope(
                _elevatedOps,
                _systemPrinterManager,
                _ippPrinterCache,
                await _printerRepo.BeginBulkOperationAsync(),
                _serviceConfig,
                _progressHandler,
                ack.InstalledDriverIds,
                _baseUri,
                _logger);
        }

        public Task<List<string>> PruneMissingDriversAsync(CancellationToken cancellationToken)
        {
            return _elevatedOps.PruneMissingDriversAsync(_logger, _progressHandler, cancellationToken);
        }

        // Begins a fresh elevated session, then commits an empty printer set so every
        // installed printer is removed.
        public async Task<List<string>> RemoveAllAsync(CancellationToken cancellationToken)
        {
            var beginAck = await _elevatedOps.BeginSyncAsync(cancellationToken);
            if (!beginAck.Success)
            {
                throw new InvalidOperationException(beginAck.ErrorMessage ?? "Failed to begin printer sync");
            }

            var ack = await _elevatedOps.CommitSyncAsync(Array.Empty<int>(), cancellationToken);
            if (!ack.Success)
            {
                _logger.LogError("Printer removal failed: {ErrorMessage}", ack.ErrorMessage);
                throw new ServiceException("Printer removal failed: " + ack.ErrorMessage);
            }

            foreach (var removedPrinter in ack.RemovedPrinters)
            {
                _progressHandler.LogSuccess("Printer: " + removedPrinter + " was removed.");
            }

            // The app forgets its printers as the worker does.
            var session = await _printerRepo.BeginBulkOperationAsync();
            foreach (var printerId in session.GetInstalledPrinterIds())
            {
                if (session.GetInstalledPrinter(printerId) is { } printer)
                {
                    session.DeletePrinter(printer);
                }
            }
            await session.FinishSessionAsync();

            // Per-printer errors are returned rather than thrown, so removing some printers still
            // succeeds when others fail.
            return ack.PrinterErrors;
        }
    }
}
