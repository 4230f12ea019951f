/*
 * Forwards privileged printer work from the worker process over an IPC connection: installing
 * drivers, installing and uninstalling printers, pruning drivers, and beginning and committing a
 * printer sync. Each async method sends one typed message and returns the deserialized reply,
 * which may be null. Begin and commit are separate round trips, and this class keeps no state
 * between them.
 */
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;
using ZalnoBex.Ipc;
using ZalnoBex.Services;

namespace ZenmeBex.Services.Impl;

/// <summary>
/// Client-side IPC operations for driver and local spooler management.
/// Executed by the Cloud Worker process.
/// </summary>
internal sealed class WorkerIpcPrinterOperations : IElevatedPrinterOperations
{
    /// <summary>
    /// The only state the class holds; every IPC call goes through this one connection.
    /// </summary>
    private readonly IWorkerIpcConnection _connection;

    public WorkerIpcPrinterOperations(IWorkerIpcConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// Answered locally without an IPC round trip.
    /// </summary>
    public bool IsNative(Driver driver)
    {
        // Drivers without a download URL are treated as native drivers.
        return driver.DownloadUrl is null;
    }

    public async Task<PrinterDriverUploadResponse?> InstallDriverAsync(Driver driver, CancellationToken cancellationToken)
    {
        // Request and reply types are serialized through WorkerIpcJsonContext metadata, so any new
        // payload type used here must be registered in that context.
        return await _connection.FetchJsonAsync(
            IpcMessageType.PrinterDriverUploadRequest,
            driver,
            WorkerIpcJsonContext.Default.Driver,
            WorkerIpcJsonContext.Default.PrinterDriverUploadResponse,
            cancellationToken);
    }

    public async Task<PrinterElevatedInstallResponse?> InstallPrinterAsync(PrintInstallRequest spooler, CancellationToken cancellationToken)
    {
        return await _connection.FetchJsonAsync(
            IpcMessageType.PrinterElevatedInstallRequest,
            spooler,
            WorkerIpcJsonContext.Default.PrintInstallRequest,
            WorkerIpcJsonContext.Default.PrinterElevatedInstallResponse,
            cancellationToken);
    }

    /// <summary>
    /// The result can be null, so callers must handle a missing reply as well as a failed
    /// uninstall.
    /// </summary>
    public async Task<PrinterUninstallResult?> UninstallPrinterAsync(InstalledPrinter spooler, CancellationToken cancellationToken)
    {
        return await _connection.FetchJsonAsync(
            IpcMessageType.PrinterUninstallRequest,
            spooler,
            WorkerIpcJsonContext.Default.InstalledPrinter,
            WorkerIpcJsonContext.Default.PrinterUninstallResult,
            cancellationToken);
    }

    public async Task<PrinterSyncAck?> PruneDriversAsync(CancellationToken cancellationToken)
    {
        // Sends an empty PrinterSyncRequest; only the message type tells this request apart from
        // BeginSyncAsync.
        return await _connection.FetchJsonAsync(
            IpcMessageType.PrinterPruneDriversRequest,
            new PrinterSyncRequest(),
            WorkerIpcJsonContext.Default.PrinterSyncRequest,
            WorkerIpcJsonContext.Default.PrinterSyncAck,
            cancellationToken);
    }

    public async Task<PrinterSyncAck?> BeginSyncAsync(CancellationToken cancellationToken)
    {
        return await _connection.FetchJsonAsync(
            IpcMessageType.PrinterSyncBeginRequest,
            new PrinterSyncRequest(),
            WorkerIpcJsonContext.Default.PrinterSyncRequest,
            WorkerIpcJsonContext.Default.PrinterSyncAck,
            cancellationToken);
    }

    public async Task<PrinterSyncAck?> CommitSyncAsync(IReadOnlyCollection<int> keptPrinterIds, CancellationToken cancellationToken)
    {
        // The spread copies the caller's ids into a new collection, so keeping {3, 7} sends
        // KeptPrinterIds [3, 7], and later changes to the caller's collection do not alter the
        // payload.
        var payload = new PrinterSyncRequest
        {
            KeptPrinterIds = [.. keptPrinterIds],
        };

        return await _connection.FetchJsonAsync(
            IpcMessageType.PrinterSyncCommitRequest,
            payload,
            WorkerIpcJsonContext.Default.PrinterSyncRequest,
            WorkerIpcJsonContext.Default.PrinterSyncAck,
            cancellationToken);
    }
}
