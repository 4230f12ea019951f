using ZenmeBex.PrinterManagement;

namespace ZenmeBex.Print;

/// <summary>The print jobs on their way to the cloud.</summary>
public interface IPrintQueueManager
{
	ValueTask EnqueueItemAsync(FileUploadInfo fileInfo);

	ValueTask DeleteItemAsync(uint id);

	void OpenUnavailablePage(uint id);
}
