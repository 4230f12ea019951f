/*
 * Continuously reads IPC messages from one connection until cancellation is requested. Response
 * and error messages go to the shared response dictionary. Print job messages are handled by
 * moving the job's file into a local folder and enqueuing it for upload. Any other message type is
 * ignored. A failure while handling a message is logged and the loop keeps reading. A failure in
 * the read itself is not caught, so it ends the loop and reaches the caller.
 */
namespace ZalnoBex.Ipc;

using Microsoft.Extensions.Logging;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipc.ResponseHandling;
using ZenmeBex.Ipc.Server;
using ZenmeBex.Print;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Service;

/// <summary>
/// Handles the read loop for Worker IPC connections, processing incoming messages and responses.
/// </summary>
public sealed class WorkerIpcReadLoopHandler : IWorkerIpcReadLoopHandler
{
    private readonly ILogger<WorkerIpcReadLoopHandler> _logger;
    private readonly IPrintQueueManager _printQueueManager;
    private readonly IAppFolderSupplier _appFolderSupplier;

    public WorkerIpcReadLoopHandler(ILogger<WorkerIpcReadLoopHandler> logger, IPrintQueueManager printQueueManager, IAppFolderSupplier appFolderSupplier)
    {
        _logger = logger;
        _printQueueManager = printQueueManager;
        _appFolderSupplier = appFolderSupplier;
    }

    public async Task RunReadLoopAsync(WorkerIpcConnectionInfo connectionInfo, IWorkerIpcResponseDictionary responseDictionary, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connectionInfo);
        ArgumentNullException.ThrowIfNull(responseDictionary);

        while (!cancellationToken.IsCancellationRequested)
        {
            // The read sits outside the try block, so a dropped stream or cancellation exits the
            // loop instead of being logged and retried.
            var message = await connectionInfo.Protocol.ReadMessageAsync(cancellationToken);
            try
            {
                // Dispatch message for handling
                switch (message.Type)
                {
                    case IpcMessageType.Response:
                    case IpcMessageType.Error:
                        responseDictionary.HandleResponse(ref message);
                        break;
                    case IpcMessageType.PrintJob:
                        // Print jobs are awaited inline, so no further messages are read until the
                        // file has been moved and enqueued.
                        await HandlePrintJob(message);
                        break;
                }
            }
            catch (Exception ex)
            {
                // This catches failures from the response dictionary as well as from print job
                // handling, such as a failed move or enqueue, so one bad message does not stop the
                // loop.
                _logger.LogError(ex, "An unexpected error occurred when handling response");
            }
        }
    }

    private async Task HandlePrintJob(IpcMessage message)
    {
        var printJob = message.DeserializeJson(WorkerIpcJsonContext.Default.TerminalServerJobInfo);
        if (printJob is null)
        {
            // A payload that deserializes to null is dropped without logging.
            return;
        }

        // Move file to local directory
        var targetPath = printJob.IppAttributeData is not null ? _appFolderSupplier.IppJobsPath : _appFolderSupplier.LpdPath;
        // The destination folder is the IPP jobs path when IPP attribute data is present, and the
        // LPD path otherwise.
        var inputFilePath = printJob.InputFilePath;
        // Only the file name is kept. For example, input "/tmp/a/job1.pdf" with a target of
        // "/data/ipp" becomes "/data/ipp/job1.pdf".
        var finalFilePath = Path.Join(targetPath, Path.GetFileName(inputFilePath));
        // File.Move throws if the destination already exists. The outer catch then logs the error,
        // and the job is not enqueued.
        File.Move(inputFilePath, finalFilePath);

        // Construct file upload info and enqueue
        var fileUploadInfo = new FileUploadInfo
        {
            PrinterId = printJob.PrinterId,
            DisplayName = printJob.DisplayName,
            InputFilePath = finalFilePath,
            JobFileSize = printJob.JobFileSize,
            JobOwner = printJob.JobOwner,
            TargetFileName = printJob.TargetFileName
        };
        if (printJob.IppAttributeData is { } data)
        {
            fileUploadInfo.IppAttributes = await ZenmeBex.Ipp.JobAttributesSerializer.DeserializeJobAttributesAsync(data).ConfigureAwait(false);
        }

        // Enqueuing happens last, so the queued item always refers to the moved file.
        await _printQueueManager.EnqueueItemAsync(fileUploadInfo).ConfigureAwait(false);
    }
}
