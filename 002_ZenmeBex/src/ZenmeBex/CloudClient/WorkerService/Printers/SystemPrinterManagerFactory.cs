/*
 * Builds a new SystemPrinterManager on every Create call, giving it a fresh logger from the logger
 * factory and the options, downloader, folder suppliers and PPD defaults provider received at
 * construction.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.CloudClient.WorkerService.Ipc;
using ZenmeBex.Ipp;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Service;

namespace ZenmeBex.CloudClient.WorkerService.Printers;

/// <summary>
/// Per-connection factory for <see cref="ISystemPrinterManager"/>.
/// Every call produces a new instance.
/// </summary>
internal sealed class SystemPrinterManagerFactory : ISystemPrinterManagerFactory
{
    /// <summary>
    /// These dependencies are stored once and passed to every manager this factory creates, so all
    /// those managers share the same instances.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly IDownloader _downloader;
    private readonly IOptions<PrintServerOptions> _options;
    private readonly IFolderSupplier _folderSupplier;
    private readonly IAppFolderSupplier _appFolderSupplier;
    private readonly PpdDefaultsProvider _defaultsProvider;

    public SystemPrinterManagerFactory(
        ILoggerFactory loggerFactory,
        IDownloader downloader,
        IOptions<PrintServerOptions> options,
        IFolderSupplier folderSupplier,
        IAppFolderSupplier appFolderSupplier,
        PpdDefaultsProvider defaultsProvider)
    {
        _loggerFactory = loggerFactory;
        _downloader = downloader;
        _options = options;
        _folderSupplier = folderSupplier;
        _appFolderSupplier = appFolderSupplier;
        _defaultsProvider = defaultsProvider;
    }

    public ISystemPrinterManager Create(string cloudHostname)
    {
        // Each call asks the logger factory for a new logger, with its category taken from
        // SystemPrinterManager rather than from the factory.
        var logger = _loggerFactory.CreateLogger<SystemPrinterManager>();
        // The factory keeps no state per connection.
        return new SystemPrinterManager(logger, _options, _downloader, _folderSupplier, _appFolderSupplier, _defaultsProvider);
    }
}
