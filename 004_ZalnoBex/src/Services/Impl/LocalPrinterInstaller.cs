using ZenmeBex.DataAccess;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipp;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZalnoBex.Ipc;
using ZenmeBex.Services.Impl;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace ZalnoBex.Services.Impl;

/// <summary>
/// Local printer installer which handles installing printers on Windows using an IPC worker.
/// Most operations pass through to the worker except reconciliation of the printers which
/// we complete locally.
/// </summary>
internal sealed class LocalPrinterInstaller : IPrinterInstaller
{
    private readonly IElevatedPrinterOperations _elevatedOps;
    private readonly ISystemPrinterManager _systemPrinterManager;
    private readonly IIppPrinterCache _ippPrinterCache;
    private readonly IPrintDriverRepo _driverRepo;
    private readonly IPrinterRepo _printerRepo;
    private readonly IPrinterSyncProgressHandler _progressHandler;
    private readonly ServiceConfig _serviceConfig;
    private readonly Uri _baseUri;
    private readonly ILogger _logger;


    public LocalPrinterInstaller(IWorkerIpcConnection connection, 
        ISystemPrinterManager systemPrinterManager, 
        IIppPrinterCache ippPrinterCache, 
        IPrintDriverRepo driverRepo, 
        IPrinterRepo printerRepo,
        IPrinterSyncProgressHandler progressHandler,
        Uri baseUri,
        ILogger logger)
    {
        // All elevated work goes through the IPC worker connection, and the service config comes
        // from that same connection.
        _elevatedOps = new WorkerIpcPrinterOperations(connection);
        _serviceConfig = connection.ServiceConfig;
        _systemPrinterManager = systemPrinterManager;
        _ippPrinterCache = ippPrinterCache;
        _driverRepo = driverRepo;
        _printerRepo = printerRepo;
        _progressHandler = progressHandler;
        _baseUri = baseUri;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IPrinterInstallScope> BeginAsync(CancellationToken cancellationToken)
    {
        //  Begin the session, we need to wrap driver and printer repos
        var driverSession = await _driverRepo.BeginBulkOperationAsync();
        // Both repos are put in bulk sessions so the returned scope can stage driver and printer
        // changes together.
        var printerSession = await _printerRepo.BeginBulkOperationAsync();

        return new LocalPrinterInstallScope(_elevatedOps, _systemPrinterManager, _ippPrinterCache, driverSession, printerSession, _serviceConfig, _progressHandler, _baseUri, _logger);
    }

    /// <inheritdoc />
    public Task<List<string>> PruneMissingDriversAsync(CancellationToken cancellationToken)
    {
        return _elevatedOps.PruneMissingDriversAsync(_logger, _progressHandler, cancellationToken);
    }
    
    /// <inheritdoc />
    public async Task<List<string>> RemoveAllAsync(CancellationToken cancellationToken)
    {
        // Deletes are staged in a bulk session and applied once FinishSessionAsync runs.
        var session = await _printerRepo.BeginBulkOperationAsync();
        try
        {       
            var printerErrors = new List<string>();
            var printerList = await _printerRepo.ListAllAsync();
            foreach (var printer in printerList)
            {
                // Older records without a hostname are given the current service host before
                // uninstalling.
                printer.CloudHostname ??= _baseUri.Host;
                PrinterUninstallResult result;
                // The worker does the uninstall when it manages printers or the printer needs
                // elevation; otherwise it is removed in process.
                if (_serviceConfig.ManagePrinters ||
                    _systemPrinterManager.NeedsElevatedPermissions(printer.ServerInfo, printer))
                {
                    result = await _elevatedOps.UninstallPrinterAsync(printer, cancellationToken);
                }
                else
                {
                    result = await _systemPrinterManager.UninstallPrinterAsync(printer, cancellationToken);
                }

                //using our wrapped session, we remove using session manager and will delete the persistent printer once completed
                if (result.IsSuccess)
                {
                    //we wrap our printer repo, so this will delete the current worker printer out of the database once the session installed has completed
                    session.DeletePrinter(printer);
                    _progressHandler.LogSuccess("Printer: " + printer.ServerInfo.Name + " was removed.");
                } 
                else
                {
                    var error = $"Printer: failed to uninstall printer {printer.ServerInfo.Name} - {result.ErrorMessage}";
                    // The raw worker message is collected when present, otherwise the formatted
                    // text.
                    printerErrors.Add(result.ErrorMessage ?? error);
                    _progressHandler.LogError(error);
                }
                
            }

            // An empty list means every printer was removed.
            return printerErrors;
        }
        finally
        {
            //this will remove all the old printer entries not processed out of the database
            await session.FinishSessionAsync();
        }
    }
}
