/*
 * Runs the LPD listener and the queue monitor that passes received jobs to the LPD handler. Start
 * builds a local print queue, makes it the default queue, creates the listener from the configured
 * address, port and cache folder, and then runs the monitor on a background task. Stop tears both
 * down. Both methods hold one lock, and a non-null queue monitor marks the service as started, so
 * a repeated Start or Stop does nothing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.Event;
using ZenmeBex.Ipp;
using ZenmeBex.Print;
using ZenmeBex.Print.Lpd;
using ZenmeBex.Print.Lpd.Common;
using ZenmeBex.Print.Lpd.Handler;
using ZenmeBex.Print.Lpd.Queue;

namespace ZenmeBex.Service.Impl;

public class LpdService : ILpdService
{
	private readonly ILoggerFactory _loggerFactory;
	private readonly IAppFolderSupplier _folderSupplier;
	private readonly IOptions<PrintServerOptions> _printServerOptions;
	private readonly ILogger<LpdService> _logger;
	private readonly ILpdHandler _lpdHandler;
	private readonly object _lockObj = new();
	private QueueMonitor? _queueMonitor;
	private BaseLpd? _baseLpd;

	public LpdService(ILoggerFactory loggerFactory, IAppFolderSupplier folderSupplier,
		IOptions<PrintServerOptions> options, ILogger<LpdService> logger,
		ILpdHandler lpdHandler)
	{
		_loggerFactory = loggerFactory;
		_folderSupplier = folderSupplier;
		_printServerOptions = options;
		_logger = logger;
		_lpdHandler = lpdHandler;
	}

	public void Start()
	{
		lock (_lockObj)
		{
			if (_queueMonitor != null) return;

			LogManager.SetLoggerFactory(_loggerFactory);
			var printQueue = new PrintQueue("local", _lpdHandler);
			Queues.getInstance().DefaultQueue = printQueue;
			_queueMonitor = new QueueMonitor(printQueue);

			var lpdConfig = GetLpdConfiguration();
			_baseLpd = new BaseLpd(lpdConfig);
			try
			{
				_baseLpd.Run();
				_logger.LogDebug("LPDService started.");
			}
			catch (Exception exc)
			{
				_logger.LogError(exc, "Failed to start LPD thread");
				// The monitor is not launched on this path, but _queueMonitor stays set, so a
				// later Start returns early and Stop still runs its teardown.
				return;
			}

			// Run is not awaited here; RunQueueMonitor logs anything it throws.
			_ = Task.Run(RunQueueMonitor);
		}
	}

	public void Stop()
	{
		lock (_lockObj)
		{
			if (_queueMonitor == null) return;

			try
			{
				// Each stop step is caught on its own, so the LPD server is still stopped and both
				// fields are cleared even if the monitor fails to stop.
				_queueMonitor.Stop();
			}
			catch (Exception exc)
			{
				_logger.LogError(exc, "Unexpected error occurred when stopping queue monitor");
			}

			try
			{
				_baseLpd!.Stop();
			}
			catch (Exception exc)
			{
				_logger.LogError(exc, "Unexpected error occurred when stopping LPD server");
			}

			_queueMonitor = null;
			_baseLpd = null;
			_logger.LogDebug("LPDService stopped.");
		}
	}

	private void RunQueueMonitor()
	{
		try
		{
			_queueMonitor!.Run();
		}
		catch (Exception exc)
		{
			_logger.LogError(exc, "Unexpected error in queue monitor");
		}
	}

	private LpdConfiguration GetLpdConfiguration()
	{
		var options = _printServerOptions.Value;
		return new LpdConfiguration
		{
			Ip = options.BindAddress,
			Port = options.LpdPort,
			CacheFolder = _folderSupplier.LpdPath
		};
	}
}
