using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipp;
using ZenmeBex.Print;
using ZenmeBex.PrinterManagement;

namespace ZenmeBex.CloudClient.WorkerService.Ipc;

/// <summary>
/// The worker's print queue on a terminal server: each job that the print server receives goes
/// to its owner's app over the owner's connection, which delivers it to the cloud.
/// </summary>
internal sealed class TerminalServerPrintQueue(
    ILogger<TerminalServerPrintQueue> logger,
    WorkerIpcUserConnections userConnections,
    IFileAccessRightsHelper fileAccessRightsHelper) : IPrintQueueManager
{
    public async ValueTask EnqueueItemAsync(FileUploadInfo fileInfo)
    {
        var connection = userConnections.Find(fileInfo.JobOwner);
        if (connection is null)
        {
            File.Delete(fileInfo.InputFilePath);
            logger.LogWarning("Job {JobName} dropped: the app of {User} is not connected", fileInfo.DisplayName, fileInfo.JobOwner);
            return;
        }

        try
        {
            fileAccessRightsHelper.PrepareFileForHandoff(fileInfo.InputFilePath, connection.UserInfo);
        }
        catch (FileAccessRightsException ex)
        {
            File.Delete(fileInfo.InputFilePath);
            logger.LogError(ex, "Job {JobName} not handed to {User}", fileInfo.DisplayName, fileInfo.JobOwner);
            return;
        }

        var jobInfo = new TerminalServerJobInfo
        {
            PrinterId = fileInfo.PrinterId,
            TargetFileName = fileInfo.TargetFileName,
            InputFilePath = fileInfo.InputFilePath,
            DisplayName = fileInfo.DisplayName,
            JobOwner = fileInfo.JobOwner,
            JobFileSize = fileInfo.JobFileSize,
            IppAttributeData = fileInfo.IppAttributes is { } attributes
                ? await JobAttributesSerializer.SerializeJobAttributesAsync(attributes)
                : null
        };
        await connection.Writer.WriteMessageAsync(
            IpcMessage.SerializeJson(IpcMessageType.PrintJob, 0, jobInfo, WorkerIpcJsonContext.Default.TerminalServerJobInfo));
        logger.LogInformation("Job {JobName} handed to the app of {User}", fileInfo.DisplayName, fileInfo.JobOwner);
    }

    /// <summary>The worker keeps no list of jobs: each is handed on as it comes.</summary>
    public ValueTask DeleteItemAsync(uint id) => ValueTask.CompletedTask;

    public void OpenUnavailablePage(uint id)
    {
    }
}
