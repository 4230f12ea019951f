/*
 * Flag-based lock: Lock retries TryLock every second until it claims the flag, and Unlock clears
 * it.
 */
namespace ZenmeBex.Model.Impl;

public class PrintersSynchronizationLock : IPrinterSynchronizationLock, ILock
{
	public bool IsLocked { get; private set; }
	private readonly object _lock = new object();

	public async Task Lock()
	{
		while (!TryLock())
		{
			await Task.Delay(1000);
		}
	}

	public void Unlock()
	{
		IsLocked = false;
	}

	private bool TryLock()
	{
		// Makes the check-and-set atomic, so only one caller wins.
		lock (_lock)
		{
			if (IsLocked)
				return false;

			IsLocked = true;
			return true;
		}
	}
}
