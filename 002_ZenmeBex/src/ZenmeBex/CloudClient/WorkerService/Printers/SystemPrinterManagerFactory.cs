using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.CloudClient.WorkerService.Ipc;
using ZenmeBex.Ipp;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Service;

namespace ZenmeBex.CloudClient.WorkerService.Printers;

/// <summary>
/// Per-connection factory for <see cref="ISystemPrinterManager"/>.
/// Every call produces a new instance wired to a
/// <see cref="WorkerIpcAppContextSupplier"/> for the given cloud host.
/// </summary>
internal sealed class SystemPrinterManagerFactory : ISystemPrinterManagerFactory
{
    private readonly ILoggerFactory _loggerFactory;
    private readonly IDownloader _downloader;
    private readonly IOptions<PrintServerOptions> _options;

    public SystemPrinterManagerFactory(
        ILoggerFactory loggerFactory,
        IDownloader downloader,
        IOptions<PrintServerOptions> options)
    {
        _loggerFactory = loggerFactory;
        _downloader = downloader;
        _options = options;
    }

    public ISystemPrinterManager Create(string cloudHostname)
    {
        var logger = _loggerFactory.CreateLogger<SystemPrinterManager>();
        // Each manager gets its own app context for this host. The factory keeps no state per
        // connection.
        var appContextSupplier = new WorkerIpcAppContextSupplier(cloudHostname);
        return new SystemPrinterManager(logger, _options, _downloader, appContextSupplier);
    }
}
