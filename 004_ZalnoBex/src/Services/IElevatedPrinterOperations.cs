/*
 * Printer and driver operations that run with elevated rights: checking whether a driver is
 * native, installing drivers and printers, uninstalling printers, pruning drivers, and beginning
 * and committing a sync. Every call except IsNative is asynchronous and takes a cancellation
 * token.
 */
using ZenmeBex.Ipc.Models;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoBex.Services
{
    internal interface IElevatedPrinterOperations
    {
        bool IsNative(Driver driver);
        Task<PrinterDriverUploadResponse> InstallDriverAsync(Driver driver, CancellationToken cancellationToken);
        Task<PrinterElevatedInstallResponse> InstallPrinterAsync(PrintInstallRequest spooler, CancellationToken cancellationToken);
        Task<PrinterUninstallResult> UninstallPrinterAsync(InstalledPrinter spooler, CancellationToken cancellationToken);
        Task<PrinterSyncAck> PruneDriversAsync(CancellationToken cancellationToken);
        Task<PrinterSyncAck> BeginSyncAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The commit receives the ids of the printers to keep.
        /// </summary>
        Task<PrinterSyncAck> CommitSyncAsync(IReadOnlyCollection<int> keptPrinterIds, CancellationToken cancellationToken);
    }
}
