/*
 * Dispatches IPC messages from a connected user to elevated printer and driver work and turns each
 * outcome into a JSON response. HandleMessageAsync puts driver uploads and driver pruning on one
 * OperationQueue, and printer install, removal and the begin/commit sync pair on a second. Work
 * within each group runs one item at a time, while the two groups can overlap; document analysis
 * runs directly for the caller. Each handler deserializes its payload and reports bad payloads and
 * failures as error responses instead of throwing, but lets cancellation propagate. The printer
 * handlers share the IPP printer cache, the printer repository and the sync coordinator, which
 * holds per-user sync state between BeginPrinterSync and CommitPrinterSync.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.CloudClient.WorkerService.ConfigSections;
using ZenmeBex.CloudClient.WorkerService.Installer;
using ZenmeBex.CloudClient.WorkerService.Printers;
using ZenmeBex.DataAccess;
using ZenmeBex.Helper.Accounting;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipc.Server;
using ZenmeBex.Ipp;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZalnoBex.Helpers.Accounting;
using System.Threading.Channels;

namespace ZenmeBex.CloudClient.WorkerService.Ipc;

/// <summary>
/// Handles incoming requests from the userspace app for elevated actions such as uploading print drivers or 
/// installing/removing printers
/// </summary>
internal sealed partial class WorkerIpcServerMessageHandler : IWorkerIpcServerMessageHandler
{
    private readonly ILogger<WorkerIpcServerMessageHandler> _logger;
    private readonly IPrinterDriverInstaller _driverInstaller;
    private readonly IPrintDriverRepo _driverRepo;
    private readonly IIppPrinterCache _printerCache;
    private readonly IPrinterRepo _printerRepo;
    private readonly IServicePrinterSyncCoordinator _syncCoordinator;
    private readonly ISystemPrinterManagerFactory _printerManagerFactory;
    private readonly IPrinterAccessRightsHelper _printerAccessRightsHelper;
    private readonly IServiceDocumentAnalyzerFactory _documentAnalyzerFactory;
    /// <summary>
    /// True when the service runs on a terminal server or is set to manage printers. Only then is a
    /// successful printer install recorded with the sync coordinator.
    /// </summary>
    private readonly bool _managePrinters;
    /// <summary>
    /// Driver uploads and pruning share this queue; printer install, removal and sync messages
    /// share _printerQueue.
    /// </summary>
    private readonly OperationQueue _driverQueue;
    private readonly OperationQueue _printerQueue;

    public WorkerIpcServerMessageHandler(
        ILogger<WorkerIpcServerMessageHandler> logger,
        IPrinterDriverInstaller driverInstaller,
        IPrintDriverRepo driverRepo,
        IOptions<GeneralSettingsSection> generalSettings,
        IIppPrinterCache printerCache,
        IPrinterRepo printerRepo,
        IServicePrinterSyncCoordinator syncCoordinator,
        ISystemPrinterManagerFactory printerManagerFactory,
        IPrinterAccessRightsHelper printerAccessRightsHelper,
        IServiceDocumentAnalyzerFactory documentAnalyzerFactory)
    {
        _logger = logger;
        _driverInstaller = driverInstaller;
        _driverRepo = driverRepo;
        _printerCache = printerCache;
        _printerRepo = printerRepo;
        _syncCoordinator = syncCoordinator;
        _printerManagerFactory = printerManagerFactory;
        _printerAccessRightsHelper = printerAccessRightsHelper;
        _documentAnalyzerFactory = documentAnalyzerFactory;
        var settings = generalSettings.Value;
        _managePrinters = settings.IsTerminalServer || settings.ManagePrinters;

        // Each queue starts its own background reader when it is constructed, so both consume work
        // as soon as the handler exists.
        _driverQueue = new OperationQueue("driver", _logger);
        _printerQueue = new OperationQueue("printer", _logger);
    }

    public ValueTask<WorkerIpcServerResponse> HandleMessageAsync(
        ConnectedUserInfo user,
        IpcMessage message,
        CancellationToken cancellationToken = default)
    {
        // Ping and Pong get no reply and unknown types get an unsupported-type response. Each
        // queued operation hands its result back through the queue's completion task, so the
        // returned ValueTask finishes only when that operation has run, failed or been canceled.
        return message.Type switch
        {
            IpcMessageType.Ping or IpcMessageType.Pong => ValueTask.FromResult(WorkerIpcServerResponse.NoResponse()),
            IpcMessageType.UploadDriver => _driverQueue.EnqueueAsync(async ct => WorkerIpcServerResponse.JsonResponse(await HandleInstallDriverAsync(message, ct), WorkerIpcJsonContext.Default.PrinterDriverUploadResponse), cancellationToken),
            IpcMessageType.InstallPrinter => _printerQueue.EnqueueAsync(async ct => WorkerIpcServerResponse.JsonResponse(await HandleInstallPrinterAsync(user, message, ct), WorkerIpcJsonContext.Default.PrinterElevatedInstallResponse), cancellationToken),
            IpcMessageType.BeginPrinterSync => _printerQueue.EnqueueAsync(async ct =>
            {
                // Marks the start of a sync for this user. The ack reports the ids of every driver
                // recorded in the repository; the token is not used in this step.
                _syncCoordinator.Begin(user);
                var drivers = await _driverRepo.ListAllAsync();
                var ack = new PrinterSyncAck
                {
                    Success = true,
                    InstalledDriverIds = [.. drivers.Select(d => d.Id)]
                };
                return WorkerIpcServerResponse.JsonResponse(ack, WorkerIpcJsonContext.Default.PrinterSyncAck);
            }, cancellationToken),
            IpcMessageType.CommitPrinterSync => _printerQueue.EnqueueAsync(async ct => WorkerIpcServerResponse.JsonResponse(await HandleCommitPrinterSyncAsync(user, message, ct), WorkerIpcJsonContext.Default.PrinterSyncAck), cancellationToken),
            IpcMessageType.RemovePrinter => _printerQueue.EnqueueAsync(async ct => WorkerIpcServerResponse.JsonResponse(await HandleUninstallPrinterAsync(message, ct), WorkerIpcJsonContext.Default.PrinterUninstallResult), cancellationToken),
            IpcMessageType.AnalyzeDocument => HandleAnalyzeDocumentMessageAsync(message, cancellationToken),
            IpcMessageType.PruneDrivers => _driverQueue.EnqueueAsync(async ct => WorkerIpcServerResponse.JsonResponse(await HandlePruneDriversAsync(ct), WorkerIpcJsonContext.Default.PrinterSyncAck), cancellationToken),
            _ => ValueTask.FromResult(WorkerIpcServerResponse.UnsupportedMessageType())
        };
    }

    /// <summary>
    /// Not queued, so analysis may run at the same time as queued driver and printer work and as
    /// other analyses.
    /// </summary>
    private async ValueTask<WorkerIpcServerResponse> HandleAnalyzeDocumentMessageAsync(IpcMessage message, CancellationToken cancellationToken)
    {
        var response = await HandleDocumentAnalysisAsync(message, cancellationToken);
        return WorkerIpcServerResponse.JsonResponse(response, WorkerIpcJsonContext.Default.ServiceDocumentAnalyzerResponse);
    }

    private async Task<ServiceDocumentAnalyzerResponse> HandleDocumentAnalysisAsync(IpcMessage message, CancellationToken cancellationToken)
    {
        ServiceDocumentAnalyzerRequest? request;
        try
        {
            request = message.DeserializeJson(WorkerIpcJsonContext.Default.ServiceDocumentAnalyzerRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize document analysis payload");
            return ServiceDocumentAnalyzerResponse.Error("Invalid IPC payload");
        }

        if (request is null)
        {
            return ServiceDocumentAnalyzerResponse.Error("Invalid IPC payload");
        }

        try
        {
            // An empty or missing token skips authorization and leaves the decision to the
            // factory. A refusal surfaces as DocumentAnalyzerNotAuthorizedException and is
            // reported as NotAuthorized rather than as an error.
            if (!string.IsNullOrEmpty(request.AuthorizationToken))
            {
                _documentAnalyzerFactory.Authorize(request.AuthorizationToken);
            }

            var analyzer = await _documentAnalyzerFactory.CreateAnalyzerAsync(cancellationToken);
            var effectiveOptions = new DocumentAnalyzerOptions(request.Copies, request.ForceGrayscale, request.IsDuplex);
            var analysis = await analyzer.AnalyzeDocumentAsync(request.FilePath, effectiveOptions, cancellationToken);
            return ServiceDocumentAnalyzerResponse.Success(analysis);
        }
        catch (DocumentAnalyzerNotAuthorizedException)
        {
            return ServiceDocumentAnalyzerResponse.NotAuthorized();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter excludes OperationCanceledException, so cancellation reaches the queue or
            // caller as cancellation. Every other failure becomes an error response that carries
            // the exception message; the other handlers follow the same pattern.
            _logger.LogError(ex, "An error occurred while analyzing document");
            return ServiceDocumentAnalyzerResponse.Error(ex.Message);
        }
    }

    private async Task<PrinterElevatedInstallResponse> HandleInstallPrinterAsync(ConnectedUserInfo user, IpcMessage message, CancellationToken cancellationToken)
    {
        PrintInstallRequest? request;

        try
        {
            request = message.DeserializeJson(WorkerIpcJsonContext.Default.PrintInstallRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize driver payload");
            return PrinterElevatedInstallResponse.Error("Invalid IPC payload");
        }

        if (request is null)
        {
            return PrinterElevatedInstallResponse.Error("Invalid IPC payload");
        }

        try
        {
            LogProcessingPrinter(request.Spooler.Name);
            // For example, a spooler named Office is cached as Office - ZenmeBex. This temporary
            // entry exists before the OS install runs, and the success path below adds a second
            // entry under the name the OS reports.
            var normalizedPrinterName = request.Spooler.Name + " - ZenmeBex";
            var serverInfo = new InstalledPrinterServerInfo(request.Spooler);
            _printerCache.AddTemporaryPrinter(request.CloudHostname, normalizedPrinterName, serverInfo);

            var manager = _printerManagerFactory.Create(request.CloudHostname);
            await _printerAccessRightsHelper.ConfigurePrinterOwnerAsync(serverInfo);
            // If a printer is already stored in the repository for this spooler id, it is updated;
            // otherwise it is freshly installed.
            var installedPrinter = await _printerRepo.GetAsync(request.Spooler.Id);
            // This is the only cancellation check before the install or update. The cache entry
            // and owner configuration above are not undone if cancellation stops the work here.
            cancellationToken.ThrowIfCancellationRequested();
            PrinterInstallResult result = installedPrinter is null
                ? await manager.InstallPrinterAsync(request.Spooler, request.PrinterType, cancellationToken)
                : await manager.UpdatePrinterAsync(installedPrinter, request.Spooler, cancellationToken);

            if (result.IsSuccess)
            {
                _printerCache.AddPrinter(request.CloudHostname, result.Printer.NameInOs, serverInfo);

                // The install is recorded for this user with the sync coordinator only when
                // printers are managed.
                if (_managePrinters)
                {
                    var installed = new InstalledPrinter(request.CloudHostname, serverInfo, result.Printer);
                    _syncCoordinator.RecordInstalled(user, installed);
                }
            }

            return result.IsSuccess
                ? PrinterElevatedInstallResponse.Success(result.Printer)
                : PrinterElevatedInstallResponse.Error(result.ErrorMessage);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to install printer");
            return PrinterElevatedInstallResponse.Error(ex.Message);
        }
    }

    private async Task<PrinterSyncAck> HandleCommitPrinterSyncAsync(ConnectedUserInfo user, IpcMessage message, CancellationToken cancellationToken)
    {
        PrinterSyncRequest? request;
        try
        {
            request = message.DeserializeJson(WorkerIpcJsonContext.Default.PrinterSyncRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize printer sync payload");
            // A bad commit payload abandons the user's open sync instead of leaving it pending,
            // and null payloads below do the same.
            _syncCoordinator.Abandon(user);
            return PrinterSyncAck.Error("Invalid IPC payload");
        }

        if (request is null)
        {
            _syncCoordinator.Abandon(user);
            return PrinterSyncAck.Error("Invalid IPC payload");
        }

        try
        {
            // The coordinator returns the printers to remove, judged against the ids the client
            // asks to keep.
            var orphans = await _syncCoordinator.CommitAsync(user, request.KeptPrinterIds.ToArray(), cancellationToken);

            var removed = new List<string>(orphans.Count);
            var errors = new List<string>();
            foreach (var printer in orphans)
            {
                // Removal uses CancellationToken.None, so once the commit has returned its
                // printers, each one is attempted even if the request is canceled.
                var result = await UninstallPhysicalAsync(printer, CancellationToken.None);
                if (result.IsSuccess)
                {
                    removed.Add(printer.ServerInfo.Name);
                }
                else
                {
                    errors.Add(result.ErrorMessage);
                    _logger.LogError(
                        "Failed to remove orphaned printer {PrinterName}: {Error}",
                        printer.ServerInfo.Name,
                        result.ErrorMessage);
                }
            }

            // Success stays true even when some removals failed; their messages go into
            // PrinterErrors. For example, three printers with one failure give two names in
            // RemovedPrinters and one message in PrinterErrors.
            return new PrinterSyncAck
            {
                Success = true,
                RemovedPrinters = removed,
                PrinterErrors = errors
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to commit printer sync");
            return PrinterSyncAck.Error(ex.Message);
        }
    }

    private async Task<PrinterUninstallResult> HandleUninstallPrinterAsync(IpcMessage message, CancellationToken cancellationToken)
    {
        InstalledPrinter? printer;
        try
        {
            printer = message.DeserializeJson(WorkerIpcJsonContext.Default.InstalledPrinter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize driver payload");
            return new PrinterUninstallResult("Invalid IPC payload");
        }

        if (printer is null)
        {
            return new PrinterUninstallResult("Invalid IPC payload");
        }

        // Single removal requests use the same path as sync cleanup, but here the caller's token
        // applies.
        return await UninstallPhysicalAsync(printer, cancellationToken);
    }

    private async Task<PrinterUninstallResult> UninstallPhysicalAsync(InstalledPrinter printer, CancellationToken cancellationToken)
    {
        try
        {
            LogAttemptingToRemovePrinter(printer.ServerInfo.Name);

            var manager = _printerManagerFactory.Create(printer.CloudHostname);
            // Printer ownership is configured before the manager is asked to uninstall.
            // Cancellation is checked only after that step.
            await _printerAccessRightsHelper.ConfigurePrinterOwnerAsync(printer.ServerInfo);
            cancellationToken.ThrowIfCancellationRequested();
            return await manager.UninstallPrinterAsync(printer, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to uninstall printer");
            return new PrinterUninstallResult(ex.Message);
        }
    }

    private async Task<PrinterDriverUploadResponse> HandleInstallDriverAsync(IpcMessage message, CancellationToken cancellationToken)
    {
        Sdk.Models.Driver? printerDriver;

        try
        {
            printerDriver = message.DeserializeJson(WorkerIpcJsonContext.Default.Driver);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize driver payload");
            return PrinterDriverUploadResponse.Error("Invalid IPC payload");
        }

        if (printerDriver is null)
        {
            return PrinterDriverUploadResponse.Error("Invalid IPC payload");
        }

        try
        {
            LogInstallingDriver(printerDriver.DisplayName, printerDriver.Id);

            // The driver is recorded in the repository only after the installer returns. An
            // installer failure leaves the repository unchanged and is reported as an error.
            await _driverInstaller.Install(printerDriver, cancellationToken);

            var driverSession = await _driverRepo.BeginBulkOperationAsync();
            driverSession.SaveDriver(new InstalledDriver(printerDriver));
            await driverSession.FinishSessionAsync();

            LogDriverInstalledSuccessfully(printerDriver.DisplayName, printerDriver.Id);

            return PrinterDriverUploadResponse.Success();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to install print driver '{DriverName}' ({DriverId})",
                printerDriver.DisplayName, printerDriver.Id);
            return PrinterDriverUploadResponse.Error(ex.Message);
        }
    }

    /// <summary>
    /// Forgets the recorded drivers that the system no longer has, so that the next sync installs
    /// them again; nothing is pruned where the system can't list its drivers.
    /// </summary>
    private async Task<PrinterSyncAck> HandlePruneDriversAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The manager is created with an empty hostname, and only its driver list is used
            // here.
            var systemDrivers = await _printerManagerFactory.Create(string.Empty).ListInstalledDriverNamesAsync(cancellationToken);
            if (systemDrivers is null)
            {
                return PrinterSyncAck.Ok;
            }

            var session = await _driverRepo.BeginBulkOperationAsync();
            // Recorded drivers are matched against system drivers by Name, while the response
            // reports DisplayName. For example, with A and B recorded and only A on the system, B
            // is deleted and its display name is listed in PrunedDrivers.
            var pruned = (await _driverRepo.ListAllAsync()).Where(d => !systemDrivers.Contains(d.Name)).ToList();
            pruned.ForEach(session.DeleteDriver);
            await session.FinishSessionAsync();
            return new PrinterSyncAck { Success = true, PrunedDrivers = [.. pruned.Select(d => d.DisplayName)] };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to prune the installed drivers");
            return PrinterSyncAck.Error(ex.Message);
        }
    }

    /// <summary>
    /// Source-generated logging methods that the handlers above use for progress messages.
    /// </summary>
    [LoggerMessage(LogLevel.Information, "Installing driver '{DriverName}' ({DriverId})")]
    private partial void LogInstallingDriver(string driverName, Guid driverId);

    [LoggerMessage(LogLevel.Information, "Driver installed successfully - {DriverName} ({DriverId})")]
    private partial void LogDriverInstalledSuccessfully(string driverName, Guid driverId);

    [LoggerMessage(LogLevel.Information, "Processing printer '{PrinterName}'")]
    private partial void LogProcessingPrinter(string printerName);

    [LoggerMessage(LogLevel.Information, "Attempting to remove printer '{PrinterName}'")]
    private partial void LogAttemptingToRemovePrinter(string printerName);

    /// <summary>
    /// Serializes elevated operations on one channel so printer UI stays responsive while installs run
    /// independently of driver package uploads.
    /// </summary>
    private sealed class OperationQueue
    {
        private readonly Channel<QueuedOperation> _channel;
        private readonly ILogger _logger;
        private readonly string _name;

        public OperationQueue(string name, ILogger logger)
        {
            _name = name;
            _logger = logger;
            // A single reader matches the one processing loop, while many IPC connections may
            // write at once.
            _channel = Channel.CreateUnbounded<QueuedOperation>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });

            // Starts the single processing loop on the thread pool; its task is discarded.
            _ = Task.Run(ProcessQueueAsync);
        }

        public ValueTask<WorkerIpcServerResponse> EnqueueAsync(
            Func<CancellationToken, ValueTask<WorkerIpcServerResponse>> operation,
            CancellationToken cancellationToken)
        {
            var queued = new QueuedOperation(operation, cancellationToken);

            // TryWrite on an unbounded channel fails only after the writer has been completed. The
            // caller then gets a faulted task instead of one that would never finish.
            if (!_channel.Writer.TryWrite(queued))
            {
                queued.Completion.TrySetException(new InvalidOperationException(
                    $"The {_name} operation queue is no longer accepting work"));
            }

            return new ValueTask<WorkerIpcServerResponse>(queued.Completion.Task);
        }

        private async Task ProcessQueueAsync()
        {
            await foreach (var queued in _channel.Reader.ReadAllAsync())
            {
                // If the caller's token was canceled while the operation waited, the operation is
                // skipped and its task is canceled without running.
                if (queued.CancellationToken.IsCancellationRequested)
                {
                    queued.Completion.TrySetCanceled(queued.CancellationToken);
                    continue;
                }

                try
                {
                    // Awaiting each operation before reading the next item is what makes the queue
                    // run its work one at a time.
                    var response = await queued.Operation(queued.CancellationToken);
                    queued.Completion.TrySetResult(response);
                }
                catch (OperationCanceledException)
                {
                    queued.Completion.TrySetCanceled(queued.CancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occurred while processing a queued {QueueName} operation", _name);
                    // Any exception other than cancellation is logged and passed to the waiting
                    // caller through the faulted task.
                    queued.Completion.TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// Pairs an operation with its caller's token and with the completion source that the
        /// caller awaits.
        /// </summary>
        private sealed class QueuedOperation
        {
            public QueuedOperation(
                Func<CancellationToken, ValueTask<WorkerIpcServerResponse>> operation,
                CancellationToken cancellationToken)
            {
                Operation = operation;
                CancellationToken = cancellationToken;
            }

            /// <summary>
            /// Continuations run asynchronously, so a caller resuming after TrySetResult does not
            /// run inline on the processing loop and hold up the next queued operation.
            /// </summary>
            public TaskCompletionSource<WorkerIpcServerResponse> Completion { get; } = new TaskCompletionSource<WorkerIpcServerResponse>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            public Func<CancellationToken, ValueTask<WorkerIpcServerResponse>> Operation { get; }

            public CancellationToken CancellationToken { get; }
        }
    }
}
