/*
 * Synchronizes the workstation's printers with a server-provided list. It installs drivers and
 * printers, updates printers that already exist, and removes installed printers the list no longer
 * covers, saving results through driver and printer bulk sessions. SynchronizePrintersAsync holds
 * a static running flag and the shared sync lock for the whole run. Failed steps set
 * _shouldRetrySync, which UpdateRetryInfoAsync turns into a JSON retry file plus a delayed
 * background event that starts a silent re-sync. The public UninstallPrintersAsync takes the same
 * lock to remove every installed printer, reporting through the logout service instead of the sync
 * service.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenmeBex;
using ZenmeBex.DataAccess;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Enum;
using ZenmeBex.Sdk.Exc;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Services;
using ZenmeBex.Service;
using ZalnoBex.Event.Impl;
using ZalnoBex.Services;
using ZalnoBex.ViewModels;
using ZenmeBex.JsonContext;

namespace ZalnoBex.Services.Impl;

internal sealed class PrinterManager : IPrinterManager
{
    // time between retries, if sync fails in minutes
    private const int RetryDelayInMinutes = 5;

    /// <summary>
    /// A failed run first stores count 0 and each later failure raises it, so counts 0 to 4 are
    /// written. The failure that would reach 5 deletes the file instead. That gives at most five
    /// scheduled retries after the first failure.
    /// </summary>
    private const int MaxRetries = 5;

    // prevents to run more than one instance of printer synchronization
    private static bool _running = false;

    private readonly IEventBus _eventBus;
    /// <summary>
    /// Also taken by the delayed retry task and by the public UninstallPrintersAsync, so those
    /// never overlap a running sync.
    /// </summary>
    private readonly IPrinterSynchronizationLock _syncLock;
    private readonly IPlatformContext _platformContext;
    private readonly IServiceAvailabilityService _serviceAvailabilityService;
    /// <summary>
    /// Used only by the public UninstallPrintersAsync to show removal progress.
    /// </summary>
    private readonly ILogoutService _logoutService;
    private readonly ILogger<PrinterManager> _logger;
    private readonly IDriverInstaller _driverInstaller;
    private readonly ISystemPrinterManager _systemPrinterManager;
    private readonly ISynchronizationService _syncService;
    private readonly IFailedAccessInfoDAO _failedAccessInfoDAO;
    private readonly IPrintDriverRepo _driverRepo;
    private readonly IPrinterRepo _printerRepo;
    private readonly ILegacyDataMigrator _legacyDataMigrator;
    /// <summary>
    /// Its DownloadPath contents are emptied at the end of every sync run.
    /// </summary>
    private readonly IAppFolderSupplier _appFolderSupplier;

    /// <summary>
    /// While this file exists, a failed sync is pending retry; the next run reads it to force a
    /// sync and to count attempts.
    /// </summary>
    private readonly string _retryInfoPath;
    /// <summary>
    /// Set when a step of the current run failed; cleared as each run starts.
    /// </summary>
    private bool _shouldRetrySync;

    public PrinterManager(IEventBus eventBus, IPrinterSynchronizationLock syncLock, IPlatformContext platformContext,
        IServiceAvailabilityService serviceAvailabilityService, ILogoutService logoutService,
        ILogger<PrinterManager> logger, IDriverInstaller driverInstaller, ISystemPrinterManager systemPrinterManager,
        ISynchronizationService syncService, IFailedAccessInfoDAO failedAccessInfoDAO,
        IPrintDriverRepo driverRepo, IPrinterRepo printerRepo,
        ILegacyDataMigrator legacyDataMigrator,
        IAppFolderSupplier appFolderSupplier,
        IFolderSupplier folderSupplier)
    {
        _eventBus = eventBus;
        _syncLock = syncLock;
        _platformContext = platformContext;
        _serviceAvailabilityService = serviceAvailabilityService;
        _logoutService = logoutService;
        _logger = logger;
        _driverInstaller = driverInstaller;
        _systemPrinterManager = systemPrinterManager;
        _syncService = syncService;
        _failedAccessInfoDAO = failedAccessInfoDAO;
        _driverRepo = driverRepo;
        _printerRepo = printerRepo;
        _legacyDataMigrator = legacyDataMigrator;
        _appFolderSupplier = appFolderSupplier;
            
        // folderSupplier is used only here, to place the retry file in the persistence folder.
        _retryInfoPath = Path.Join(folderSupplier.PersistencePath, "printer-sync-retry-info.json");
    }

    /// <summary>
    /// checkScheduledFlag is passed on to the server request and is overridden to false when a
    /// retry is pending. isSilentSync only suppresses the "not scheduled" feedback when the server
    /// says to skip.
    /// </summary>
    public async Task SynchronizePrintersAsync(bool checkScheduledFlag, bool isSilentSync)
    {
        // there can not run more than one instance of printer synchronization at the same time
        if (_running)
        {
            // Returns before the try block, so no lock is taken, no finally runs, and the request
            // is dropped rather than queued.
            return;
        }

        // Set before awaiting the lock so UninstallPrintersAsync can see a sync in progress and
        // tell the user it is waiting.
        _running = true;

        // locking mechanism prevents to run in multi-threaded environment more than one instance of printer synchronization
        await _syncLock.Lock();

        PrinterSyncRetryInfo? retryInfo = null;
        // The flag is an instance field that outlives a run, so it must be cleared or a previous
        // failure would schedule another retry.
        _shouldRetrySync = false;

        try
        {
            _logger.LogInformation(" ===== Printer synchronization started =====");

            if (File.Exists(_retryInfoPath))
            {
                using (FileStream stream = File.OpenRead(_retryInfoPath))
                {
                    // Stays null when the file holds a JSON null. UpdateRetryInfoAsync then treats
                    // a failure as the first one and, on success, leaves the file in place.
                    retryInfo = JsonSerializer.Deserialize(stream,
                        PrinterSyncJsonContext.Default.PrinterSyncRetryInfo);
                }

                // Stored counts never exceed 4, so any readable retry file forces the run here.
                if (retryInfo != null && retryInfo.RetryCount < MaxRetries)
                {
                    // forcefully run sync if there has been a failed sync within required time
                    checkScheduledFlag = false;
                }
            }

            // obtain printer list
            PrintersList printerList = await LoadPrinterListAsync(checkScheduledFlag);

            if (printerList.ShouldSkipSync)
            {
                // A silent run leaves the sync service untouched. Either way the finally block
                // still runs, and with no failure flagged it deletes a retry file that was read.
                if (!isSilentSync)
                {
                    _syncService.Reset();
                    NotifySyncProgress("Printer sync not scheduled");
                    _logger.LogInformation("Printer sync not scheduled");
                }

                return;
            }

            // check all access rights user needs
            ValidationResult result = _systemPrinterManager.ValidateAccessRights();

            if (result.HasError(out string? message))
            {
                // Missing access rights count as a retryable failure, and the user gets a message
                // box through NotifySyncAborted.
                _shouldRetrySync = true;

                // notify about any error, mark it as synchronization problem
                _syncService.Reset();
                NotifySyncAborted(message);
                _logger.LogError(message);
                return;
            }

            // printer synchronization initialization (log, progress bar)
            NotifySyncStarted();

            // An unavailable service is only reported; the run continues to the install phase.
            if (!_serviceAvailabilityService.IsServiceAvailable())
            {
                _logger.LogInformation("SERVICE: Service is not available");
                NotifySyncError("SERVICE: Service is not available", "Service is not available");
            }

            IDriverInstallSession driverSession = await _driverRepo.BeginBulkOperationAsync();
            IPrinterInstallSession printerSession = await _printerRepo.BeginBulkOperationAsync();

            // Starts as every installed printer id. Each listed printer that is processed is taken
            // out, and what remains is removed. Example: installed {1, 2, 3}, list holds 2 and 3
            // with addresses, so only 1 is uninstalled.
            HashSet<int> printersToRemove = new(printerSession.GetInstalledPrinterIds());

            try
            {
                _legacyDataMigrator.ExecuteMigration(driverSession, printerSession);

                // The struct is copied into each call, but the copies share this HashSet and both
                // session objects by reference, so removals made during install are seen by the
                // removal phase.
                var session = new InstallSession(printersToRemove, driverSession, printerSession);

                // install phase
                _logger.LogInformation(" ----- Install phase -----");
                await InstallPrintersAsync(printerList, session);

                // uninstall phase
                _logger.LogInformation(" ----- Removal phase -----");
                // Must follow the install phase, because only then does the set hold just the
                // printers missing from the server list.
                await UninstallPrintersAsync(session);
            }
            finally
            {
                _logger.LogInformation(" ----- Saving data -----");
                // Runs even if install or removal throws, so printer records saved so far are
                // still persisted.
                await printerSession.FinishSessionAsync();
            }
            // printer synchronization completion (log, progress bar)
            NotifySyncFinished();
        }
        catch (ClientUnauthorizedException)
        {
            // Authorization failures only ask the user to log in again; the retry flag stays
            // false, so no retry is scheduled and a pending retry file is deleted.
            _eventBus.Event(new ReloginDialogEvent());
        }
        catch (OAuth2Exception)
        {
            _eventBus.Event(new ReloginDialogEvent());
        }
        catch (Exception exception)
        {
            _shouldRetrySync = true;
            _logger.LogError(exception, "Printer synchronization failed");
            NotifySyncAborted(exception.Message);
        }
        finally
        {
            _logger.LogInformation(" ----- Temp file removal phase -----");
            // Runs on every path past the running check, including a skipped sync.
            DeleteTempFiles();
            try
            {
                // Failures here are logged and not rethrown, so the running flag and the lock are
                // still released below.
                await UpdateRetryInfoAsync(retryInfo);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to schedule sync retry");
            }

            _logger.LogInformation(" ===== Printer synchronization ended =====");
            _running = false;

            // release lock
            _syncLock.Unlock();
        }
    }

    /// <summary>
    /// Turns the run's outcome into retry state. Success deletes a retry file that was read at
    /// start. A first failure writes count 0. A repeated failure increments the count, or deletes
    /// the file once five would be reached. Every write also starts a delayed background check.
    /// </summary>
    private async ValueTask UpdateRetryInfoAsync(PrinterSyncRetryInfo? retryInfo)
    {
        if (!_shouldRetrySync)
        {
            // success
            if (retryInfo != null)
            {
                File.Delete(_retryInfoPath);
            }

            return;
        }

        if (retryInfo == null)
        {
            retryInfo = new PrinterSyncRetryInfo(0);
        }
        else
        {
            int newRetryCount = retryInfo.RetryCount + 1;

            // Example: the stored count 4 becomes 5, which equals MaxRetries, so the file is
            // removed and nothing is scheduled.
            if (newRetryCount >= MaxRetries)
            {
                // exhausted attempts - fail silently
                File.Delete(_retryInfoPath);
                return;
            }

            retryInfo.RetryCount = newRetryCount;
        }

        using FileStream stream = File.Open(_retryInfoPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // FileMode.Create truncates an older file. The write is awaited before the background task
        // starts, so the task sees the finished file.
        await JsonSerializer.SerializeAsync(stream, retryInfo, PrinterSyncJsonContext.Default.PrinterSyncRetryInfo);

        // do not wait for completion, report back after a while in a separate thread
        _ = Task.Run(async () =>
        {
            // Runs on the thread pool; the sync that scheduled it has finished and released the
            // lock long before this delay ends.
            await Task.Delay(TimeSpan.FromMinutes(RetryDelayInMinutes));

            // lock syncing
            // so that nothing jumps in
            await _syncLock.Lock();
            try
            {
                // Checked under the lock, so a sync that succeeds in the meantime and deletes the
                // file cancels this retry.
                if (!File.Exists(_retryInfoPath))
                {
                    // when retry file does not exist, no need to report
                    return;
                }
            }
            finally
            {
                _syncLock.Unlock();
            }

            // Raised after the lock is released, so the sync started by this event can acquire it.
            _eventBus.Event(new SynchronizePrintersSilentlyEvent(false));
        });
    }

    /// <summary>
    /// Removes every printer recorded in the repository, clears failed access data, and reports
    /// through the logout service. It waits on the sync lock if a sync holds it.
    /// </summary>
    public async Task UninstallPrintersAsync()
    {
        _logger.LogInformation(" ===== Printer removal started =====");

        // Preparation phase
        _logger.LogInformation(" ----- Preparation phase -----");
        _logoutService.Reset();
        _logoutService.TitleMessage = "Preparation ...";
        _logoutService.Text("Preparing to uninstall printers...");

        // Only changes the message; the actual wait is the lock call below.
        if (_running)
        {
            // if a sync is running, we can't remove the printers instantly
            _logger.LogInformation(" ----- waiting for sync to finish -----");
            _logoutService.Text("Printer sync is currently running, waiting for it to finish...");
        }

        await _syncLock.Lock();

        try
        {
            // uninstall phase
            _logger.LogInformation(" ----- Removal phase -----");
            _logoutService.TitleMessage = "Running ...";
            _logoutService.Text("Uninstalling printers...");

            IPrinterInstallSession session = await _printerRepo.BeginBulkOperationAsync();
            try
            {
                // Reads from the repository rather than the session; each printer is uninstalled
                // and then deleted through the session.
                List<InstalledPrinter> installed = await _printerRepo.ListAllAsync();
                await UninstallPrintersAsync(installed, session);
            }
            finally
            {
                await session.FinishSessionAsync();
            }

            // Runs only after the printer session has been finished without an exception escaping.
            await _failedAccessInfoDAO.PurgeData();

            // Reached only on success; on an exception the error is logged and the logout service
            // is not marked finished.
            _logoutService.Finish();
            _logoutService.TitleMessage = "Finished";
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to uninstall printers");
        }
        finally
        {
            _syncLock.Unlock();
            _logger.LogInformation(" ===== Printer removal ended =====");
        }
    }

    /// <summary>
    /// Groups the sets shared by the install and removal phases. Being readonly limits only its
    /// fields; the HashSet inside stays mutable.
    /// </summary>
    readonly struct InstallSession
    {
        public InstallSession(HashSet<int> printerIds, IDriverInstallSession driverInstallSession,
            IPrinterInstallSession printerInstallSession)
        {
            PrintersToRemove = printerIds;
            DriverInstallSession = driverInstallSession;
            PrinterInstallSession = printerInstallSession;
        }

        public HashSet<int> PrintersToRemove { get; }

        public IDriverInstallSession DriverInstallSession { get; }
        public IPrinterInstallSession PrinterInstallSession { get; }

        public void MarkPrinterAsInstalled(int printerId)
        {
            PrintersToRemove.Remove(printerId);
        }

    }

    private async Task InstallPrintersAsync(PrintersList printersList, InstallSession session)
    {
        // Virtual spoolers are handled before network devices, one at a time.
        foreach (PrintSpooler printer in printersList.VirtualSpoolers)
        {
            await InstallSpoolerAsync(printer, InstalledPrinterType.Virtual, session);
        }

        foreach (PrintSpooler printer in printersList.NetworkDevices)
        {
            await InstallSpoolerAsync(printer, InstalledPrinterType.Network, session);
        }
    }

    private async Task<PrintersList> LoadPrinterListAsync(bool checkScheduledFlag)
    {
        // A new client is created per call and disposed when the list has been fetched.
        using var client = new OptimiCaptureClient(CredentialManager.BaseUri);
        client.AuthenticationProvider = new AuthenticationProvider(client);
        return await client.Printers.PrintersList(_platformContext, checkScheduledFlag);
    }

    private async ValueTask InstallSpoolerAsync(PrintSpooler printer, InstalledPrinterType type,
        InstallSession session)
    {
        // Returns without marking, so an installed printer with no address and AddOnWorkstation
        // off stays in the removal set and gets uninstalled.
        if (string.IsNullOrEmpty(printer.Address) && !printer.AddOnWorkstation)
        {
            // printer doesn't have mandatory fields
            return;
        }

        // Marked before the driver step, so a printer whose driver fails keeps its existing
        // installation instead of being removed.
        session.MarkPrinterAsInstalled(printer.Id);

        // Add Native drivers so that the printer can use them during its installation
        if (!await InstallDriver(printer, session.DriverInstallSession))
        {
            // A driver failure is reported inside InstallDriver but does not set the retry flag.
            return;
        }

        var printerInstallSession = session.PrinterInstallSession;
        InstalledPrinter? installed = printerInstallSession.GetInstalledPrinter(printer.Id);

        PrinterInstallResult result;
        // No record in the session means a fresh install; otherwise the existing system printer is
        // updated from the server data.
        if (installed == null)
        {
            result = await _systemPrinterManager.InstallPrinterAsync(printer, type);
        }
        else
        {
            result = await _systemPrinterManager.UpdatePrinterAsync(installed, printer);
        }

        // A success without a returned printer is treated as a failure and makes the run
        // retryable.
        if (!result.IsSuccess || result.Printer == null)
        {
            _shouldRetrySync = true;
            NotifySyncErrorPrinter(printer, result.ErrorMessage);
            return;
        }

        // The record pairs the server spooler data with the printer the system reported, replacing
        // any earlier record.
        installed = new InstalledPrinter(printer, result.Printer);
        printerInstallSession.SavePrinter(installed);

        NotifySyncSuccess($"Printer: {printer.Name} was installed.");
    }

    /// <summary>
    /// Returns true when the printer can go ahead: the driver is native, already recorded in this
    /// session, or installed just now. Returns false when no driver is set or installing it fails.
    /// </summary>
    private async ValueTask<bool> InstallDriver(PrintSpooler printer, IDriverInstallSession driverInstallSession)
    {
        Driver? driver = printer.Driver;
        if (driver == null)
        {
            _logger.LogInformation("{PrinterName} - no driver selected", printer.Name);
            NotifySyncErrorPrinter(printer, "No driver selected");
            return false;
        }

        // if driver is NATIVE, it's already installed
        if (_driverInstaller.IsNative(driver) == true)
        {
            _logger.LogInformation("{DriverName} - NATIVE driver", driver.Name);
            return true;
        }

        // The session records drivers saved during this run, so printers sharing a driver install
        // it only once.
        if (driverInstallSession.IsDriverInstalled(driver.Id))
        {
            // it's installed already
            _logger.LogInformation("{DriverName} - driver already installed", driver.Name);
            return true;
        }

        // notify about driver installation
        NotifySyncProgress("PrinterDriver: installing driver " + driver.Name);

        // install printer driver on workstation
        PrinterDriverUploadResponse response = await _driverInstaller.InstallAsync(driver);

        if (response.IsSuccess)
        {
            // if all is ok write it
            NotifySyncSuccess($"PrinterDriver: {driver.Name} was installed.");

            // save installed driver to DB
            driverInstallSession.SaveDriver(new InstalledDriver(driver));
            return true;
        }

        // if not write error and skip to next printer
        string message = $"INSTALL ERROR\r\nPRINTER DRIVER: {driver.Name}\r\nREASON: {response.Message}";
        string syncMessage = $"Printer driver {driver.Name} was not installed: error - {response.Message}";
        NotifySyncError(message, syncMessage);
        return false;
    }

    /// <summary>
    /// Removes exactly the given printers; used by the public full removal.
    /// </summary>
    private async Task UninstallPrintersAsync(List<InstalledPrinter> printers, 
        IPrinterInstallSession printerInstallSession)
    {
        foreach (InstalledPrinter printer in printers)
        {
            await _systemPrinterManager.UninstallPrinterAsync(printer);
            printerInstallSession.DeletePrinter(printer);

            // Printer successfully deleted
            NotifySyncSuccess("Printer: " + printer.ServerInfo.Name + " was removed.");
        }
    }

    /// <summary>
    /// Removes the printers left in PrintersToRemove after the install phase.
    /// </summary>
    private async Task UninstallPrintersAsync(InstallSession session)
    {
        var printerInstallSession = session.PrinterInstallSession;
        foreach (int printerId in session.PrintersToRemove)
        {
            InstalledPrinter printer = printerInstallSession.GetInstalledPrinter(printerId);
            await _systemPrinterManager.UninstallPrinterAsync(printer);
            printerInstallSession.DeletePrinter(printer);

            NotifySyncSuccess("Printer: " + printer.ServerInfo.Name + " was removed.");
        }
    }

    /// <summary>
    /// Empties the download folder but keeps the folder itself; a file or directory that cannot be
    /// deleted is logged and skipped.
    /// </summary>
    private void DeleteTempFiles()
    {
        DirectoryInfo downloadPath = new(_appFolderSupplier.DownloadPath);
        foreach (FileInfo file in downloadPath.EnumerateFiles())
        {
            try
            {
                file.Delete();
            }
            catch (Exception exception)
            {
                _logger.LogError("Unable to delete file " + file.Name + " reason: " + exception.Message);
            }
        }

        foreach (DirectoryInfo directory in downloadPath.EnumerateDirectories())
        {
            try
            {
                // Recursive, so nested downloads are removed together with their directory.
                directory.Delete(true);
            }
            catch (Exception exception)
            {
                _logger.LogError("Unable to delete dir " + directory.Name + " reason: " + exception.Message);
            }
        }
    }

    private void NotifySyncStarted()
    {
        _syncService.Reset();
        _syncService.TitleMessage = "Running";
        _syncService.Text($"Printer synchronization with {CredentialManager.BaseUri} server started...");
        // Progress starts at 0 and is set to 1 by both the finish and abort helpers.
        _syncService.SetProgress(0);
    }

    private void NotifySyncFinished()
    {
        _syncService.TitleMessage = "Finished";
        _syncService.LogSuccess("Printers synchronization completed...");
        _syncService.SetProgress(1);
    }

    private void NotifySyncAborted(string exceptionMessage)
    {
        _syncService.TitleMessage = "Aborted";
        _syncService.LogError("Printers synchronization aborted...");
        _syncService.LogError("Reason: " + exceptionMessage);
        // Progress is set to 1 on abort as well, so the bar reads as complete.
        _syncService.SetProgress(1);

        // Notify user about error via messagebox
        string message =
            $"Printers synchronization aborted.\r\nReason: {exceptionMessage}\r\nServer: {CredentialManager.BaseUri}";
        // The true argument is passed with every error message event raised in this class.
        _eventBus.Event(new MessageEvent(message, true));
    }

    private void NotifySyncProgress(string message)
    {
        _syncService.Text(message);
    }

    private void NotifySyncSuccess(string message)
    {
        _syncService.LogSuccess(message);
    }

    /// <summary>
    /// Sends one text to a message box event and a second, shorter one to the sync log.
    /// </summary>
    private void NotifySyncError(string message, string syncMessage)
    {
        _eventBus.Event(new MessageEvent(message, true));
        _syncService.LogError(syncMessage);
    }

    private void NotifySyncErrorPrinter(PrintSpooler printer, string errorMessage)
    {
        string printerName = printer.Name;
        string message =
            $"INSTALL ERROR\r\nPRINTER: {printerName}\r\nTARGET: {printer.Scope.ToMessage()}\r\nREASON: {errorMessage}";
        string syncMessage = $"Printer {printerName} was not installed: error - {errorMessage}.";

        NotifySyncError(message, syncMessage);
    }
}

/// <summary>
/// The bool constructor gives an empty message; the string constructor always means failure.
/// </summary>
public readonly struct PrinterUninstallResult
{
    /// <summary>
    /// Marshals the backing field as a one-byte value when the struct crosses into native code.
    /// </summary>
    [field: MarshalAs(UnmanagedType.I1)]
    public bool IsSuccess { get; }
    public string ErrorMessage { get; }

    public PrinterUninstallResult(bool isSuccess)
    {
        IsSuccess = isSuccess;
        ErrorMessage = "";
    }

    public PrinterUninstallResult(string errorMessage)
    {
        IsSuccess = false;
        ErrorMessage = errorMessage;
    }
}
