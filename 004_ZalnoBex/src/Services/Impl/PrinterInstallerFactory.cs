/*
 * Builds the installer for one worker IPC connection. When the connection's service config manages
 * printers, it returns a ServicePrinterInstaller, which gets no driver repository. Otherwise it
 * returns a LocalPrinterInstaller that also receives the driver repository. Both share the
 * injected dependencies and logger.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess;
using ZenmeBex.Ipp;
using ZenmeBex.JobSync.Core;
using ZenmeBex.PrinterManagement;
using ZalnoBex.Ipc;

namespace ZalnoBex.Services.Impl;

/// <summary>Default <see cref="IPrinterInstallerFactory"/>.</summary>
internal sealed class PrinterInstallerFactory : IPrinterInstallerFactory
{
    private readonly ISystemPrinterManager _systemPrinterManager;
    private readonly IIppPrinterCache _ippPrinterCache;
    private readonly IPrintDriverRepo _driverRepo;
    private readonly IPrinterRepo _printerRepo;
    private readonly IPrinterSyncProgressHandler _progressHandler;
    private readonly ILogger<LocalPrinterInstaller> _logger;

    public PrinterInstallerFactory(
        ISystemPrinterManager systemPrinterManager,
        IIppPrinterCache ippPrinterCache,
        IPrintDriverRepo driverRepo,
        IPrinterRepo printerRepo,
        IPrinterSyncProgressHandler progressHandler,
        ILogger<LocalPrinterInstaller> logger)
    {
        _systemPrinterManager = systemPrinterManager;
        _ippPrinterCache = ippPrinterCache;
        _driverRepo = driverRepo;
        _printerRepo = printerRepo;
        _progressHandler = progressHandler;
        _logger = logger;
    }

    /// <inheritdoc />
    public IPrinterInstaller Create(IWorkerIpcConnection connection)
    {
        // The base URI is read on each Create call rather than in the constructor, so every
        // installer gets the value current at the time it is built.
        Uri baseUri = CredentialManager.BaseUri;

        // The choice is made once per connection, so an installer keeps its mode even if the
        // config changes later.
        if (connection.ServiceConfig.ManagePrinters)
        {
            return new ServicePrinterInstaller(connection, _systemPrinterManager, _ippPrinterCache, _printerRepo, _progressHandler, baseUri, _logger);
        }

        return new LocalPrinterInstaller(connection, _systemPrinterManager,
            _ippPrinterCache, _driverRepo, _printerRepo, _progressHandler, baseUri, _logger);
    }
}
