/*
 * Runs at most one IPP server for the driverless printers and turns each job it receives into a
 * print queue entry. Start and Stop share a lock: a Start while a server runs does nothing, and a
 * Stop followed by Start builds a new server from the current options. The server calls back into
 * EnqueueAsync, which builds the upload info from the job and logs a failure instead of throwing.
 * The extension method registers the service and the printer cache as singletons.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.Ipp;
using ZenmeBex.Print;
using ZenmeBex.Print.Ipp.Server;
using ZenmeBex.PrinterManagement;

namespace ZenmeBex.Service.Impl;

/// <summary>
/// Hosts the IPP server of the driverless printers and passes each received job to the print
/// queue.
/// </summary>
public class IppService : IIppService
{
	private readonly ILoggerFactory _loggerFactory;
	private readonly IAppFolderSupplier _folderSupplier;
	private readonly IOptions<PrintServerOptions> _options;
	private readonly IIppPrinterCache _printerCache;
	private readonly IPrintQueueManager _printQueue;
	private readonly ILogger<IppService> _logger;
	private readonly object _lockObj = new();
	private IppServer? _server;

	public IppService(ILoggerFactory loggerFactory, IAppFolderSupplier folderSupplier,
		IOptions<PrintServerOptions> options, IIppPrinterCache printerCache, IPrintQueueManager printQueue)
	{
		_loggerFactory = loggerFactory;
		_folderSupplier = folderSupplier;
		_options = options;
		_printerCache = printerCache;
		_printQueue = printQueue;
		_logger = loggerFactory.CreateLogger<IppService>();
	}

	public void Start()
	{
		lock (_lockObj)
		{
			if (_server != null) return;

			// Options are read at each start, so a restart picks up a changed bind address or
			// port.
			var options = _options.Value;
			var server = new IppServer(new IppServerConfiguration
			{
				Ip = options.BindAddress,
				Port = options.IppPort,
				JobsFolder = _folderSupplier.IppJobsPath
			}, _printerCache, EnqueueAsync, _loggerFactory);
			server.Start();
			// Assigned only after Start returns. If starting throws, _server stays null and a
			// later Start tries again.
			_server = server;
		}
	}

	public void Stop()
	{
		lock (_lockObj)
		{
			// Calling Stop when no server is running is a no-op.
			_server?.Stop();
			_server = null;
		}
	}

	private async Task EnqueueAsync(IppReceivedJob job)
	{
		try
		{
			// The target name is the received file's name followed by a dot and the extension that
			// PdlHelper gives for the format it detects in that file.
			await _printQueue.EnqueueItemAsync(new FileUploadInfo
			{
				PrinterId = job.PrinterId,
				InputFilePath = job.FilePath,
				TargetFileName = $"{Path.GetFileName(job.FilePath)}.{PdlHelper.ToExtension(PdlHelper.Detect(job.FilePath))}",
				DisplayName = job.JobName,
				JobOwner = job.UserName,
				JobFileSize = job.Size,
				IppAttributes = job.Attributes
			}).ConfigureAwait(false);
		}
		catch (Exception exc)
		{
			// The exception is logged and swallowed, so a failed enqueue never propagates back
			// into the IPP server's callback.
			_logger.LogError(exc, "Failed to process IPP job");
		}
	}
}

public static class IppServiceCollectionExtensions
{
	/// <summary>Registers the IPP server and the printers it serves.</summary>
	public static IServiceCollection ConfigureIppServer(this IServiceCollection services)
	{
		services.AddSingleton<IIppPrinterCache, IppPrinterCache>();
		services.AddSingleton<IIppService, IppService>();
		return services;
	}
}
