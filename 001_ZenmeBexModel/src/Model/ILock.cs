namespace ZenmeBex.Model;

public interface ILock
{
	bool IsLocked { get; }

	Task Lock();

	void Unlock();
}

/// <summary>
/// The lock that keeps printer synchronization and printing apart.
/// </summary>
public interface IPrinterSynchronizationLock : ILock
{
}
