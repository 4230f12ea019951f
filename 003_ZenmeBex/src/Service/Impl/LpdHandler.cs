/*
 * Turns a received LPD print job into an upload request for the print queue. The job's queue name
 * must parse as an integer printer id. The target file name keeps the data file's base name and
 * takes an extension derived from its PDL. Display name and owner come from the control-file
 * commands. Errors are logged, not thrown.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Print;
using ZenmeBex.Print.Entities;
using ZenmeBex.Print.Lpd.Handler;
using ZenmeBex.Print.Lpd.Queue;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Service.Exc;

namespace ZenmeBex.Service.Impl;

public class LpdHandler : ILpdHandler
{
	private readonly ILogger<LpdHandler> _logger;
	private readonly IPrintQueueManager _printQueue;

	public LpdHandler(
		ILogger<LpdHandler> logger,
		IPrintQueueManager printQueue
	)
	{
		_logger = logger;
		_printQueue = printQueue;
		_logger.LogDebug("LPDHandler started.");
	}

	/// <summary>
	/// Starts ProcessAsync without awaiting it and reports true at once, so a failed or rejected
	/// job shows only in the logs.
	/// </summary>
	public bool Process(Print.Lpd.Common.PrintJob printJob)
	{
		ProcessAsync(printJob);
		return true;
	}

	public async Task ProcessAsync(Print.Lpd.Common.PrintJob printJob)
	{
		try
		{
			_logger.LogDebug("Processing job {JobName}; PDL is: {JobPdl}", printJob.Name, printJob.DataFile.Pdl);

			// For example, queue "12" selects printer 12, while a queue named "lp" is logged and
			// dropped.
			if (!int.TryParse(printJob.Queue, out var printerId))
			{
				_logger.LogError("Invalid queue {QueueName}", printJob.Queue);
				return;
			}

			var dataFile = printJob.DataFile;
			var inputFilePath = dataFile.Filename;
			var controlFileCommands = printJob.ControlFile.ControlFileCommands;

			// JobName is used over FileName and UserId over UserName when the first is null; for
			// example, input "/spool/job.tmp" becomes "job." plus the PDL's extension.
			var data = new FileUploadInfo()
			{
				PrinterId = printerId,
				InputFilePath = inputFilePath,
				TargetFileName = $"{Path.GetFileNameWithoutExtension(inputFilePath.AsSpan())}." +
				                 $"{PdlHelper.ToExtension(dataFile.Pdl)}",
				DisplayName = controlFileCommands.JobName ?? controlFileCommands.FileName,
				JobOwner = controlFileCommands.UserId ?? controlFileCommands.UserName,
				JobFileSize = printJob.Size
			};

			await _printQueue.EnqueueItemAsync(data);
		}
		catch (Exception exc)
		{
			_logger.LogError(exc, "Failed to process LPD job");
		}
	}
}
