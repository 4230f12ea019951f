/*
 * Starts and stops up to two optional listeners, an LPD service and an IPP service, as one print
 * server. Either may be null and is then skipped. Each start or stop has its own try block, so a
 * failure is logged and the call returns normally.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Service;

namespace ZenmeBex.PrintServer;

public sealed class CompositePrintServer : IPrintServer
{
	private readonly ILogger<CompositePrintServer> _logger;
	private readonly ILpdService? _lpdServer;
	private readonly IIppService? _ippServer;

	public CompositePrintServer(
		ILogger<CompositePrintServer> logger,
		ILpdService? lpdServer,
		IIppService? ippServer
	)
	{
		_logger = logger;
		_lpdServer = lpdServer;
		_ippServer = ippServer;
	}

	public void StartListening()
	{
		if (_lpdServer is not null)
		{
			try
			{
				_lpdServer.Start();
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to start LPD server");
			}
		}

		// This still runs if the LPD start threw, because that exception was caught and logged
		// above.
		if (_ippServer is not null)
		{
			try
			{
				_ippServer.Start();
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to start IPP server");
			}
		}
	}

	public void StopListening()
	{
		if (_lpdServer is not null)
		{
			try
			{
				_lpdServer.Stop();
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to stop LPD server");
			}
		}

		if (_ippServer is not null)
		{
			try
			{
				_ippServer.Stop();
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Failed to stop IPP server");
			}
		}
	}
}
