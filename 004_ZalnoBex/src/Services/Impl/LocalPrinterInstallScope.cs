/*
 * Runs one printer sync pass and works out which printers to keep and which to remove. At
 * construction, every printer id the printer session reports as installed becomes a removal
 * candidate. Retain and InstallAsync take ids out of that set, and CommitAsync uninstalls whatever
 * is left. InstallAsync first sets up a driver for printers that need one, then installs or
 * updates the queue either through elevated operations or in process through the system printer
 * manager, and finally records the result in the IPP cache and the printer session. DisposeAsync
 * closes the driver session and the printer session, so calls run as installs and retains, then
 * CommitAsync, then dispose.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess;
using ZenmeBex.Ipp;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Services.Impl;

/// <summary>Per-run scope for <see cref="LocalPrinterInstaller"/>.</summary>
internal sealed class LocalPrinterInstallScope : IPrinterInstallScope
{
    private readonly IElevatedPrinterOperations _elevatedOps;
    private readonly ISystemPrinterManager _systemPrinterManager;
    private readonly IIppPrinterCache _ippPrinterCache;
    private readonly IDriverInstallSession _driverSession;
    private readonly IPrinterInstallSession _printerSession;
    private readonly IPrinterSyncProgressHandler _progressHandler;
    private readonly ServiceConfig _serviceConfig;
    private readonly Uri _baseUri;
    private readonly ILogger _logger;
    /// <summary>
    /// Ids installed before this run that have not yet been installed again or retained; whatever
    /// remains when CommitAsync runs is uninstalled.
    /// </summary>
    private readonly HashSet<int> _toRemove;

    /// <summary>
    /// Snapshot of <see cref="ISystemPrinterManager.IsDriverInstalled"/>, taken on the first call and
    /// reused for the rest of the run.
    /// </summary>
    private readonly Dictionary<Guid, bool> _systemDriverPresence = new();

    public LocalPrinterInstallScope(
        IElevatedPrinterOperations elevatedOps,
        ISystemPrinterManager systemPrinterManager,
        IIppPrinterCache ippPrinterCache,
        IDriverInstallSession driverSession,
        IPrinterInstallSession printerSession,
        ServiceConfig serviceConfig,
        IPrinterSyncProgressHandler progressHandler,
        Uri baseUri,
        ILogger logger)
    {
        _elevatedOps = elevatedOps;
        _systemPrinterManager = systemPrinterManager;
        _ippPrinterCache = ippPrinterCache;
        _driverSession = driverSession;
        _printerSession = printerSession;
        _serviceConfig = serviceConfig;
        _progressHandler = progressHandler;
        _baseUri = baseUri;
        _logger = logger;
        // The snapshot is taken only here, so printers that InstallAsync saves later in the run
        // never become removal candidates.
        _toRemove = [..printerSession.GetInstalledPrinterIds()];
    }

    /// <inheritdoc />
    public void Retain(int printerId) => _toRemove.Remove(printerId);

    /// <inheritdoc />
    public async Task<PrinterInstallOutcome> InstallAsync(
        PrintSpooler printer,
        InstalledPrinterType type,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The id is retained before any step that can fail, so a printer whose driver or queue
        // install fails is still not removed by CommitAsync.
        Retain(printer.Id);

        // The existing record, read before anything changes, decides between fresh install (null)
        // and update on the in-process path, and it is also passed to NeedsElevatedPermissions.
        InstalledPrinter? installedPrinter = _printerSession.GetInstalledPrinter(printer.Id);

        // A driver failure returns here, before the IPP cache, the queue or the session are
        // touched.
        if (!printer.IsDriverless)
        {
            string? driverError = await InstallDriverAsync(printer, cancellationToken);
            if (driverError != null)
            {
                return PrinterInstallOutcome.Failure(driverError);
            }
        }

        InstalledPrinterServerInfo server = new InstalledPrinterServerInfo(printer);

        // The app's print server serves the printer under its provisional OS name from before the
        // install, in process or elevated (a driverless queue is set up from its IPP description);
        // terminal servers never touch the IPP cache.
        if (!_serviceConfig.IsTerminalServer)
        {
            _ippPrinterCache.AddTemporaryPrinter(_baseUri.Host, printer.Name + " - ZenmeBex", server);
        }

        PrinterInstallResult result;
        // The elevated path is taken whenever the config manages printers, or when the manager
        // reports that this server and record need elevation; the elevated call gets
        // CancellationToken.None, so the caller's token cannot cancel it once it is sent.
        if (_serviceConfig.ManagePrinters ||
            _systemPrinterManager.NeedsElevatedPermissions(server, installedPrinter))
        {
            PrintInstallRequest request = new PrintInstallRequest
            {
                CloudHostname = _baseUri.Host,
                PrinterType = type,
                Spooler = printer
            };

            PrinterElevatedInstallResponse response =
                await _elevatedOps.InstallPrinterAsync(request, CancellationToken.None);

            // The response is checked for an error first and for success second; a response that
            // shows neither becomes a failed result with the message "Invalid response".
            if (response.HasErrorMessage(out string? errorMessage))
            {
                _logger.LogError("Failed to update printer {PrinterName} - {ErrorMessage}", server.Name, errorMessage);
                result = new PrinterInstallResult(errorMessage);
            }
            else if (response.IsSuccess(out InstalledPrinterLocalInfo? localInfo))
            {
                _logger.LogInformation("Successfully updated printer {PrinterName}", server.Name);
                result = new PrinterInstallResult(localInfo);
            }
            else
            {
                result = new PrinterInstallResult("Invalid response");
            }
        }
        else if (installedPrinter == null)
        {
            result = await _systemPrinterManager.InstallPrinterAsync(printer, type, cancellationToken);
        }
        else
        {
            result = await _systemPrinterManager.UpdatePrinterAsync(installedPrinter, printer, cancellationToken);
        }

        // A result reporting success but carrying no printer also counts as failure, and a missing
        // error message falls back to "Unknown error".
        if (!result.IsSuccess || result.Printer == null)
        {
            return PrinterInstallOutcome.Failure(result.ErrorMessage ?? "Unknown error");
        }

        if (printer.SetAsDefault)
        {
            // The default is set by the OS name from the install result, which may differ from the
            // provisional name registered earlier.
            await _systemPrinterManager.SetAsDefaultPrinterAsync(result.Printer.NameInOs);
        }

        if (!_serviceConfig.IsTerminalServer)
        {
            // The printer is registered again under its final OS name; the provisional entry added
            // before the install is not removed here.
            _ippPrinterCache.AddPrinter(_baseUri.Host, result.Printer.NameInOs, server);
        }

        // The session record is written only after a successful install, so a failure leaves any
        // earlier record unchanged.
        _printerSession.SavePrinter(new InstalledPrinter(_baseUri.Host, server, result.Printer));
        return PrinterInstallOutcome.Success;
    }

    /// <inheritdoc />
    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        // Walks the ids no install or retain claimed; ids with no session record are skipped.
        foreach (int printerId in _toRemove)
        {
            InstalledPrinter? printer = _printerSession.GetInstalledPrinter(printerId);
            if (printer == null)
            {
                continue;
            }

            // The host is filled in only when the record has none, so the uninstall always has a
            // cloud hostname to work with.
            printer.CloudHostname ??= _baseUri.Host;

            PrinterUninstallResult result;
            // Uses the same elevation rule as InstallAsync, applied to the stored server info and
            // record.
            if (_serviceConfig.ManagePrinters ||
                _systemPrinterManager.NeedsElevatedPermissions(printer.ServerInfo, printer))
            {
                result = await _elevatedOps.UninstallPrinterAsync(printer, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                result = await _systemPrinterManager.UninstallPrinterAsync(printer, cancellationToken).ConfigureAwait(false);
            }

            // The session record is deleted only on success; a failed removal keeps its record and
            // is only reported through the progress handler.
            if (result.IsSuccess)
            {
                _printerSession.DeletePrinter(printer);
                _progressHandler.LogSuccess("Printer: " + printer.ServerInfo.Name + " was removed.");
            }
            else
            {
                _progressHandler.LogError("Printer: failed to remove printer " + printer.ServerInfo.Name);
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Finishes both sessions whether or not CommitAsync ran.
        await _driverSession.FinishSessionAsync();
        await _printerSession.FinishSessionAsync();
    }


    /// <summary>
    /// Returns null when the printer can use its driver and an error message otherwise. The checks
    /// run in order: no driver gives an error, a native driver needs nothing, a driver found in
    /// both the session and the system is skipped, and anything else goes to an elevated install.
    /// </summary>
    private async ValueTask<string?> InstallDriverAsync(PrintSpooler printer, CancellationToken cancellationToken)
    {
        Driver? driver = printer.Driver;
        if (driver == null)
        {
            _logger.LogInformation("{PrinterName} - no driver selected", printer.Name);
            return "No driver selected";
        }

        if (_elevatedOps.IsNative(driver))
        {
            _logger.LogInformation("{DriverName} - NATIVE driver", driver.Name);
            return null;
        }

        // Both checks must pass; because && short-circuits, the system is only asked when the
        // session already has a record of the driver.
        if (_driverSession.IsDriverInstalled(driver.Id) && IsDriverInstalledInSystem(driver))
        {
            _logger.LogInformation("{DriverName} - driver already installed", driver.Name);
            return null;
        }

        _progressHandler.LogProgress("PrinterDriver: installing driver " + driver.Name);

        // The elevated error text is appended to a message that names the driver, and that message
        // becomes the InstallAsync failure.
        if ((await _elevatedOps.InstallDriverAsync(driver, cancellationToken)).HasErrorMessage(out string? errorMessage))
        {
            return "Printer driver " + driver.Name + " was not installed: " + errorMessage;
        }

        _progressHandler.LogSuccess("PrinterDriver: " + driver.Name + " was installed.");
        _driverSession.SaveDriver(new InstalledDriver(driver));

        // The driver was just installed in this process, so it is registered in the spooler; the
        // session only tracks ZENMEBEX's database and would otherwise re-query the spooler for it.
        _systemDriverPresence[driver.Id] = true;
        return null;
    }

    /// <summary>Asks the system manager whether this driver is present, at most once per run.</summary>
    private bool IsDriverInstalledInSystem(Driver driver)
    {
        // One dictionary lookup either finds the cached value or adds a false entry with exists
        // set to false, and writing through the ref stores the queried answer. For example, the
        // first call for a driver adds an entry, queries the system and stores true; a second call
        // returns true without querying.
        ref bool present = ref CollectionsMarshal.GetValueRefOrAddDefault(_systemDriverPresence, driver.Id, out bool exists);
        if (!exists)
        {
            present = _systemPrinterManager.IsDriverInstalled(driver);
        }

        return present;
    }
}
