/*
 * Holds a retry count, zero by default unless given to the constructor.
 */
namespace ZenmeBex.Model.Persistent;

public sealed class PrinterSyncRetryInfo
{
	public int RetryCount { get; set; }

	public PrinterSyncRetryInfo()
	{
	}

	public PrinterSyncRetryInfo(int retryCount)
	{
		RetryCount = retryCount;
	}
}
