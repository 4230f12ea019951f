/*
 * Runs printer synchronization, full removal and reset for the current user against a worker
 * service reached over IPC. A static status word changed by compare-and-exchange decides which
 * operation may start, and the shared _syncLock then serialises the ones that do. Removal and
 * reset cancel a running sync through the static cancellation source. While they hold a cancel
 * window open, any sync that starts is cancelled at once. A sync loads the printer list from the
 * backend, installs each printer through an install scope, commits and saves the scope, and
 * reports whether a retry is wanted to the retry scheduler.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.DependencyInjection;
using ZenmeBex.ConfigSections;
using ZenmeBex.Data;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Ipc.Exceptions;
using ZenmeBex.Ipp;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Enum;
using ZenmeBex.Sdk.Exc;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Exc;
using ZenmeBex.Service.Impl;
using ZenmeBex.Model;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZalnoBex.Event.Impl;
using ZalnoBex.Ipc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZalnoBex.Services.Impl;

internal sealed class PrinterSyncManager : IPrinterSyncManager
{
  private const int STATUS_IDLE = 0;
  private const int STATUS_RUNNING = 1;
  private const int STATUS_DISABLED = 2;
  private const int STATUS_RESET = 3;

  private readonly IEventBus _eventBus;
  private readonly IPrinterSynchronizationLock _syncLock;
  private readonly IPlatformContext _platformContext;
  private readonly ILogoutService _logoutService;
  private readonly ILogger<PrinterSyncManager> _logger;
  private readonly IWorkerIpcConnectionFactory _connectionFactory;
  private readonly ISystemPrinterManager _systemPrinterManager;
  private readonly IPrinterSyncProgressHandler _progressHandler;
  private readonly IFailedAccessInfoDAO _failedAccessInfoDAO;
  private readonly IPrinterInstallerFactory _installerFactory;
  private readonly ILegacyDataMigrator _legacyDataMigrator;
  private readonly IPrinterIppDataFileRepo _ippDataFileRepo;
  private readonly IDownloader _downloader;
  private readonly IPrinterSyncRetryScheduler _retryScheduler;
  private readonly IOptionsMonitor<NotificationsConfigSection> _optionsMonitor;
  private readonly Uri _baseUri;

  /// <summary>
  /// Static, so every instance shares it. It starts DISABLED, so nothing syncs until EnableSync
  /// moves it to IDLE. A sync moves IDLE to RUNNING, a reset moves IDLE or RUNNING to RESET, and
  /// sign-out forces DISABLED from any state. Each operation returns to IDLE only from its own
  /// state.
  /// </summary>
  private static int _status = STATUS_DISABLED;
  /// <summary>
  /// Guards both _syncCts, the source of the sync now running, and _openCancelWindows, the number
  /// of open cancel windows. A sync that registers while that number is above zero cancels itself.
  /// </summary>
  private static readonly object _syncCtsGate = new object();
  private static CancellationTokenSource? _syncCts;
  private static int _openCancelWindows;

  /// <summary>
  /// Set when a run fails in a way that a later run may mend; cleared at the start of each run, so
  /// it asks for a retry only after the run that set it.
  /// </summary>
  private bool _shouldRetrySync;

  public PrinterSyncManager(IEventBus eventBus, IPrinterSynchronizationLock syncLock, IPlatformContext platformContext, ILogoutService logoutService, ILogger<PrinterSyncManager> logger, IWorkerIpcConnectionFactory connectionFactory, ISystemPrinterManager systemPrinterManager, IPrinterSyncProgressHandler progressHandler, IFailedAccessInfoDAO failedAccessInfoDAO, IPrinterInstallerFactory installerFactory, ILegacyDataMigrator legacyDataMigrator, IPrinterIppDataFileRepo ippDataFileRepo, HttpClient httpClient, IFolderSupplier folderSupplier, IAppFolderSupplier appFolderSupplier, ILogger<DownloaderWithRetry> downloaderLogger, IPrinterSyncRetryScheduler retryScheduler, IOptionsMonitor<NotificationsConfigSection> optionsMonitor)
  {
    _eventBus = eventBus;
    _syncLock = syncLock;
    _platformContext = platformContext;
    _logoutService = logoutService;
    _logger = logger;
    _connectionFactory = connectionFactory;
    _systemPrinterManager = systemPrinterManager;
    _progressHandler = progressHandler;
    _failedAccessInfoDAO = failedAccessInfoDAO;
    _installerFactory = installerFactory;
    _legacyDataMigrator = legacyDataMigrator;
    _ippDataFileRepo = ippDataFileRepo;
    // Downloads land in the app's IPP data file folder: the app, unlike the worker service, may not
    // write the machine-wide driver folder.
    _downloader = new DownloaderWithRetry(httpClient, new IppDataFileDownloadFolders(folderSupplier, appFolderSupplier), downloaderLogger);
    _retryScheduler = retryScheduler;
    _optionsMonitor = optionsMonitor;

    // Read once, so every backend call and download made by this instance uses the base address
    // current at construction.
    _baseUri = CredentialManager.BaseUri;
  }

  public void EnableSync()
  {
    // Only leaves DISABLED; when the status is IDLE, RUNNING or RESET nothing changes.
    Interlocked.CompareExchange(ref _status, STATUS_IDLE, STATUS_DISABLED);
  }

  public void CancelSync()
  {
    lock (_syncCtsGate)
    {
      // Cancels only a sync already registered; unlike OpenCancelWindow, it has no effect on a
      // sync that starts afterwards.
      var cts = _syncCts;
      cts?.Cancel();
    }
  }

  public async Task SynchronizePrintersAsync(bool checkScheduledFlag, bool isSilentSync)
  {
    // Only one caller gets past this. It fails while another sync runs, during a reset or while
    // disabled, and the call then returns without reporting anything.
    if (Interlocked.CompareExchange(ref _status, STATUS_RUNNING, STATUS_IDLE) != STATUS_IDLE)
    {
      return;
    }

    var syncCts = new CancellationTokenSource();
    lock (_syncCtsGate)
    {
      _syncCts = syncCts;
      // A sync that passed the status check just before a removal or reset opened its window would
      // escape the cancel there, because _syncCts was not yet set. Checking the count here covers
      // that gap.
      if (_openCancelWindows > 0)
      {
        syncCts.Cancel();
      }
    }

    await _syncLock.Lock();
    try
    {
      _shouldRetrySync = false;

      // A sign-out may have set DISABLED while this call waited for the lock. The run stops, and
      // the compare-and-exchange in finally leaves DISABLED in place.
      if (Volatile.Read(ref _status) == STATUS_DISABLED)
      {
        return;
      }

      if (syncCts.IsCancellationRequested)
      {
        _logger.LogInformation("Printer synchronization skipped, cancellation was requested");
        return;
      }

      var syncCancellation = syncCts.Token;

      _logger.LogInformation(" ===== Printer synchronization started =====");

      // Check if scheduled sync is forced
      if (await _retryScheduler.ShouldForceSyncAsync())
      {
        checkScheduledFlag = false; // Force sync - skip the check
      }

      var printersList = await LoadPrinterListAsync(checkScheduledFlag, syncCancellation);
      // A skipped run still goes through finally, which tells the scheduler no retry is wanted.
      if (printersList.ShouldSkipSync)
      {
        // Notify only when user triggered sync
        if (!isSilentSync)
        {
          _logger.LogInformation("Printer sync not scheduled");
          _progressHandler.OnSyncStarted();
          _progressHandler.LogProgress("Printer sync not scheduled");
          _progressHandler.OnSyncFinished();
        }
        return;
      }

      _progressHandler.OnSyncStarted();

      IWorkerIpcConnection printerConnection;
      try
      {
        // ConnectAsync turns its 30 second timeout into IpcServerNotAvailableException, so a
        // worker that never answers is handled here like one that is absent, and a retry is
        // requested.
        printerConnection = await ConnectAsync(syncCancellation)
          .ConfigureAwait(false);
      }
      catch (IpcServerNotAvailableException)
      {
        _shouldRetrySync = true;
        NotifySyncAborted("Worker service is not running");
        return;
      }

      await using (printerConnection)
      {
        // When the worker does not manage printers, the app's own access rights to system printers
        // are checked first. Missing rights abort the run with a retry requested.
        if (!printerConnection.ServiceConfig.ManagePrinters)
        {
          var validation = _systemPrinterManager.ValidateAccessRights();
          if (validation.HasError(out var printerError))
          {
            _shouldRetrySync = true;
            NotifySyncAborted(printerError);
            _logger.LogError(printerError);
            return;
          }
        }

        // Migrated before the scope copies the repos, so that saving the scope keeps the migrated
        // printers.
        await _legacyDataMigrator.ExecuteMigrationAsync();
        var installScope = await _installerFactory.Create(printerConnection)
          .BeginAsync(syncCancellation);
        try
        {
          _logger.LogInformation(" ----- Install phase -----");
          // The install phase runs before CommitAsync, which is logged as the removal phase. The
          // scope's DisposeAsync in finally, logged as saving data, runs even if either call
          // throws or is cancelled.
          await InstallPrintersAsync(printersList, installScope, syncCancellation);

          _logger.LogInformation(" ----- Removal phase -----");
          await installScope.CommitAsync(syncCancellation);
        }
        finally
        {
          _logger.LogInformation(" ----- Saving data -----");
          await installScope.DisposeAsync();
        }
      }

      _progressHandler.OnSyncCompletedSuccessfully();
    }
    catch (OperationCanceledException) when (syncCts.IsCancellationRequested)
    {
      // Only cancellation of this run's own source lands here. An OperationCanceledException from
      // anywhere else falls to the general handler below and is reported as a failure.
      _logger.LogInformation("Printer synchronization cancelled");
      _progressHandler.OnSyncAborted("Synchronization cancelled");
    }
    catch (ClientUnauthorizedException)
    {
      // Both authentication failures raise the relogin dialog and abort without requesting a
      // retry.
      _eventBus.Event(new ReloginDialogEvent());
      NotifySyncAborted("Login needed");
    }
    catch (OAuth2Exception)
    {
      _eventBus.Event(new ReloginDialogEvent());
      NotifySyncAborted("Login needed");
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "Printer synchronization failed");
      NotifySyncAborted(exception.Message);
    }
    finally
    {
      lock (_syncCtsGate)
      {
        // Cleared before disposal so CancelSync and OpenCancelWindow cannot reach a disposed
        // source.
        _syncCts = null;
      }

      syncCts.Dispose();

      try
      {
        // Runs on every path, including the early returns; _shouldRetrySync is true only if a step
        // of this run set it. A scheduler failure is logged and swallowed, so the status and lock
        // below are still released.
        await _retryScheduler.UpdateAsync(_shouldRetrySync);
      }
      catch (Exception exception)
      {
        _logger.LogError(exception, "Failed to schedule sync retry");
      }

      _logger.LogInformation(" ===== Printer synchronization ended =====");
      // A compare-and-exchange rather than a write, so a DISABLED from sign-out or a RESET claimed
      // during the run is kept.
      Interlocked.CompareExchange(ref _status, STATUS_IDLE, STATUS_RUNNING);

      _syncLock.Unlock();
    }
  }

  /// <summary>
  /// Removes every installed printer and reports through the logout service. With isSigningOut it
  /// also disables sync until EnableSync is called.
  /// </summary>
  public async Task UninstallPrintersAsync(bool isSigningOut)
  {
    _logger.LogInformation(" ===== Printer removal started =====");

    // Preparation phase
    _logger.LogInformation(" ----- Preparation phase -----");
    _logoutService.Reset();
    _logoutService.TitleMessage = "Preparation ...";

    _logoutService.Text("Preparing to uninstall printers...");

    // Check if synchronization is running
    if (Volatile.Read(ref _status) == STATUS_RUNNING)
    {
      _logger.LogInformation(" ----- cancelling in-progress sync -----");
      _logoutService.Text("Printer sync is currently running, cancelling it...");
    }

    // Cancels a running sync and makes any sync that starts before CloseCancelWindow cancel
    // itself. A sync queued on the lock therefore stops as soon as it gets the lock instead of
    // running.
    OpenCancelWindow();

    await _syncLock.Lock();
    try
    {
      try
      {
        _retryScheduler.CancelPendingRetry(); // Cancel any scheduled best-effort sync

        if (isSigningOut)
        {
          // Set unconditionally, overriding RUNNING or RESET. A sync or reset waiting on the lock
          // then sees DISABLED and stops, and its final compare-and-exchange leaves DISABLED in
          // place.
          Interlocked.Exchange(ref _status, STATUS_DISABLED);
        }

        // Removal phase
        _logger.LogInformation(" ----- Removal phase -----");
        _logoutService.TitleMessage = "Running ...";
        _logoutService.Text("Uninstalling printers...");

        IWorkerIpcConnection connection;
        try
        {
          // No caller token, so removal cannot be cancelled; only the 30 second connect timeout
          // applies.
          connection = await ConnectAsync(CancellationToken.None);
        }
        catch (IpcServerNotAvailableException)
        {
          _logoutService.Text("Worker service is not running");
          _logger.LogError("Worker service is not running");
          await _logoutService.FinishWithErrorAsync("Worker service is not running");
          return;
        }
        List<string> printerErrors;
        await using (connection)
        {
          printerErrors = await _installerFactory.Create(connection)
            .RemoveAllAsync(CancellationToken.None);
        }
        // Runs after the connection is closed and only when the worker was reached. It runs even
        // when some printers could not be removed.
        await _failedAccessInfoDAO.PurgeData();

        if (printerErrors.Count == 0)
        {
          _logoutService.Finish();
          return;
        }
        await _logoutService.FinishWithErrorAsync("The app failed to remove some of the installed printers");
      }
      catch (Exception exception)
      {
        _logger.LogError(exception, "Failed to uninstall printers");
        await _logoutService.FinishWithErrorAsync("An unexpected error occured");
      }
    }
    finally
    {
      // Closed on every path so that later syncs are not cancelled as they start.
      CloseCancelWindow();
      _syncLock.Unlock();

      _logger.LogInformation(" ===== Printer removal ended =====");
    }
  }

  public async Task ResetPrintersAsync()
  {
    int status;
    while (true)
    {
      // Retries until the status just read is swapped for RESET. Both IDLE and RUNNING can be
      // claimed, so a reset may begin while a sync is underway.
      status = Volatile.Read(ref _status);
      if (status is STATUS_DISABLED or STATUS_RESET)
      {
        // The page is already shown: a reset refused while signed out says so there; a reset
        // already underway reports itself.
        if (status == STATUS_DISABLED)
        {
          _progressHandler.OnSyncStarted("Resetting all printers for current user\n");
          _progressHandler.OnSyncAborted("Printer synchronization is disabled, sign in first");
        }
        return;
      }

      if (Interlocked.CompareExchange(ref _status, STATUS_RESET, status) == status)
      {
        break;
      }
    }

    // status holds the value that was replaced. RUNNING means a sync is still going and must be
    // cancelled.
    var cancelSync = status == STATUS_RUNNING;

    _logger.LogInformation(" ===== Printer reset started =====");

    var cancelWindowOpen = false;
    if (cancelSync)
    {
      _logger.LogInformation(" ----- cancelling in-progress sync -----");

      _progressHandler.LogProgress("Cancelling synchronization");
      // Status is now RESET, so no new sync can start, but the running one may not yet have
      // registered its source. The window makes it cancel itself when it does.
      OpenCancelWindow();
      cancelWindowOpen = true;
    }

    await _syncLock.Lock();
    try
    {
      // Check if App was signed out
      if (Volatile.Read(ref _status) == STATUS_DISABLED)
      {
        // Here, UninstallPrintersAsync takes care of finishing
        return;
      }

      _progressHandler.OnSyncStarted("Resetting all printers for current user\n");

      // If any synchronization is running, wait before final synchronization
      if (cancelSync)
      {
        _progressHandler.LogProgress("Delaying operations because of recent synchronization");
        await Task.Delay(15000);
      }

      // Resetting worker service => users printers
      IWorkerIpcConnection connection;
      try
      {
        connection = await ConnectAsync(CancellationToken.None)
          .ConfigureAwait(false);
      }
      catch (IpcServerNotAvailableException)
      {
        NotifySyncAborted("Worker service is not running");
        return;
      }

      await using (connection)
      {
        var installer = _installerFactory.Create(connection);

        await installer.RemoveAllAsync(CancellationToken.None);

        // Runs after RemoveAllAsync on the same connection; each driver name returned is only
        // logged here.
        var purged = await installer.PruneMissingDriversAsync(CancellationToken.None);
        foreach (var driverName in purged)
        {
          _progressHandler.LogProgress("PrinterDriver: " + driverName + " is no longer installed, it will be installed again");
        }

        _progressHandler.LogProgress("Waiting before running synchronization");
        await Task.Delay(15000);
      }

      // The window is closed before the follow-up sync starts, since an open window would cancel
      // that sync at once; cancelWindowOpen is cleared so finally does not close it twice. The
      // status is then set to IDLE and a sync is started without awaiting it. That sync claims
      // RUNNING synchronously before this method's finally runs, then waits on _syncLock, which is
      // held here until finally.
      if (cancelWindowOpen)
      {
        CloseCancelWindow();
        cancelWindowOpen = false;
      }

      // Set sync to idle, so it can be synced
      Volatile.Write(ref _status, STATUS_IDLE);

      // Invoking synchronization without checking the schedule
      _ = SynchronizePrintersAsync(false, false);
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "Unexpected error when resetting printers");
      _progressHandler.OnSyncAborted("An unexpected error occurred");
    }
    finally
    {
      if (cancelWindowOpen)
      {
        CloseCancelWindow();
      }

      // Returns to IDLE after an early return or a failure. Once the follow-up sync has claimed
      // RUNNING, or a sign-out has set DISABLED, the status is no longer RESET and is left alone.
      Interlocked.CompareExchange(ref _status, STATUS_IDLE, STATUS_RESET);

      _logger.LogInformation(" ===== Printer reset ended =====");

      _syncLock.Unlock();
    }
  }

  /// <summary>
  /// Caps the connect attempt at 30 seconds. Only a timeout that the caller's token did not cause
  /// becomes IpcServerNotAvailableException; a cancellation by the caller propagates as
  /// OperationCanceledException.
  /// </summary>
  private async Task<IWorkerIpcConnection> ConnectAsync(CancellationToken cancellationToken)
  {
    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
    try
    {
      return await _connectionFactory.ConnectAsync(linkedCts.Token).ConfigureAwait(false);
    }
    catch (OperationCanceledException exc) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
    {
      throw new IpcServerNotAvailableException(exc);
    }
  }

  private async Task InstallPrintersAsync(PrintersList printersList, IPrinterInstallScope scope, CancellationToken cancellationToken)
  {
    // Virtual spoolers go first, then network devices, one at a time. A cancellation ends the loop
    // with the exception.
    foreach (var printer in printersList.VirtualSpoolers)
    {
      await InstallSpoolerAsync(printer, InstalledPrinterType.VirtualSpooler, scope, cancellationToken);
    }
    foreach (var printer in printersList.NetworkDevices)
    {
      await InstallSpoolerAsync(printer, InstalledPrinterType.NetworkDevice, scope, cancellationToken);
    }
  }

  private async Task InstallSpoolerAsync(PrintSpooler printer, InstalledPrinterType type, IPrinterInstallScope scope, CancellationToken cancellationToken)
  {
    // A printer without an address is skipped unless AddOnWorkstation is set, and then reaches
    // neither Retain nor InstallAsync.
    if (string.IsNullOrEmpty(printer.Address) && !printer.AddOnWorkstation)
    {
      return;
    }

    if (printer.IsDriverless && type == InstalledPrinterType.VirtualSpooler)
    {
      // A driverless virtual spooler needs a current IPP data file first. If that step fails, the
      // printer id goes to Retain instead of being installed, and no retry is requested.
      if (!await TryUpdateIppDataFile(printer, cancellationToken))
      {
        scope.Retain(printer.Id);
        return;
      }
    }

    var outcome = await scope.InstallAsync(printer, type, cancellationToken);
    if (!outcome.IsSuccess)
    {
      // Only a failed install asks for a retry; the printer is reported and the loop goes on with
      // the next one.
      _shouldRetrySync = true;
      NotifySyncErrorPrinter(printer, outcome.ErrorMessage!);
    }
    else
    {
      _progressHandler.LogSuccess("Printer: " + printer.Name + " was installed.");
    }
  }

  private async Task<PrintersList> LoadPrinterListAsync(bool checkScheduledFlag, CancellationToken cancellationToken)
  {
    using var backendClient = new OptimiCaptureClient(_baseUri, authenticationProvider: null);
    // The client is built without a provider and given one afterwards, because
    // AuthenticationProvider is constructed from the client itself.
    backendClient.AuthenticationProvider = new AuthenticationProvider(backendClient);
    return await backendClient.Printers.PrintersList(_platformContext, checkScheduledFlag, cancellationToken);
  }

  private async ValueTask<bool> TryUpdateIppDataFile(PrintSpooler printer, CancellationToken cancellationToken)
  {
    var dataFile = printer.IppDataFile;
    if (dataFile is null)
    {
      NotifySyncErrorPrinter(printer, "IPP data file not configured");
      return false;
    }

    // Freshness is checked per backend host, so data files from different servers are tracked
    // apart.
    if (await _ippDataFileRepo.IsUpToDateAsync(_baseUri.Host, dataFile))
    {
      return true;
    }

    try
    {
      using var backendClient = new OptimiCaptureClient(_baseUri, authenticationProvider: null);
      var authenticationProvider = new AuthenticationProvider(backendClient);
      // A new GUID name per download keeps each temporary file name distinct.
      var tempFilename = Guid.NewGuid().ToString() + ".tmp";
      // The leading slash replaces any path on _baseUri: with a base ending in /app/ and file id
      // 7, the URL is /mobile/IppDataFile/7/Download on the same host.
      var downloadUrl = new Uri(_baseUri, $"/mobile/IppDataFile/{dataFile.Id}/Download");
      var downloaderResult = await _downloader.DownloadFileAsync(downloadUrl, tempFilename, authenticationProvider, cancellationToken);
      await _ippDataFileRepo.SaveIppDataFileAsync(_baseUri.Host, dataFile, downloaderResult.Path);
      return true;
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // Only cancellation of this sync is rethrown, ending the run. Any other failure, including a
      // cancellation from elsewhere, marks only this printer as failed.
      throw;
    }
    catch (Exception exception)
    {
      _logger.LogError(exception, "Failed to download IPP data file ({FileId}) {FileName} ", dataFile.Id, dataFile.Name);
      // ServiceException messages are shown to the user. Anything else becomes generic text, and
      // the details go only to the log.
      var message = exception is ServiceException ? exception.Message : "An unexpected error occurred";
      NotifySyncErrorPrinter(printer, message);
    }

    return false;
  }

  private void NotifySyncAborted(string exceptionMessage)
  {
    _progressHandler.OnSyncAborted(exceptionMessage);

    // CurrentValue is read on each call, so a changed setting applies to the next abort. The
    // progress handler is told either way.
    if (_optionsMonitor.CurrentValue.DisablePrinterSyncFailedNotification)
    {
      return;
    }
    var notificationMessage = $"Printers synchronization aborted.\r\nReason: {exceptionMessage}\r\nServer: {_baseUri}";
    _eventBus.Event(new MessageEvent(notificationMessage, isUrgent: true));
  }

  private void NotifySyncError(string message, string syncMessage)
  {
    _progressHandler.LogError(syncMessage);

    // This setting is separate from the aborted-sync one and silences only per-printer
    // notifications; the progress log still gets the error.
    if (_optionsMonitor.CurrentValue.DisablePrinterSyncErrorNotifications)
    {
      return;
    }
    _eventBus.Event(new MessageEvent(message, isUrgent: true));
  }

  private void NotifySyncErrorPrinter(PrintSpooler printer, string errorMessage)
  {
    var printerName = printer.Name;
    // Builds two texts: a multi-line notification naming printer, target and reason, and a single
    // line for the progress log.
    var notificationMessage = $"INSTALL ERROR\r\nPRINTER: {printerName}\r\nTARGET: {ScopeHelper.ToMessage(printer.Scope)}\r\nREASON: {errorMessage}";
    var syncMessage = "Printer " + printerName + " was not installed: error - " + errorMessage;
    NotifySyncError(notificationMessage, syncMessage);
  }

  private static void OpenCancelWindow()
  {
    lock (_syncCtsGate)
    {
      // Windows are counted, so a removal and a reset can hold windows at once, and syncs stay
      // cancelled until every window is closed.
      _openCancelWindows++;
      var cts = _syncCts;
      cts?.Cancel();
    }
  }

  private static void CloseCancelWindow()
  {
    lock (_syncCtsGate)
    {
      // Clamped at zero so an unmatched close cannot leave the count negative.
      if (_openCancelWindows > 0)
      {
        _openCancelWindows--;
      }
    }
  }
}
