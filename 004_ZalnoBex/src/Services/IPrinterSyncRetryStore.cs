using ZenmeBex.Model.Persistent;

namespace ZalnoBex.Services;

/// <summary>
/// Read/write abstraction for the persisted printer-sync retry budget. Platform-independent so the retry
/// scheduler (<see cref="IPrinterSyncRetryScheduler"/>) can be unit-tested with a fake store, and so the
/// server-row side effects of retry info (the LastErrorMessage banner for the active server) live in a
/// single place instead of being interleaved with the retry policy.
/// </summary>
public interface IPrinterSyncRetryStore
{
    /// <summary>
    /// Whether a retry budget is persisted; the scheduler relies on this to detect a pending retry.
    /// </summary>
    bool Exists { get; }
    /// <summary>
    /// Reads the persisted budget; check Exists first, because the behaviour when nothing is stored
    /// is left to the implementation.
    /// </summary>
    ValueTask<PrinterSyncRetryInfo> LoadAsync();
    /// <summary>
    /// Persists the budget, replacing any earlier value.
    /// </summary>
    ValueTask SaveAsync(PrinterSyncRetryInfo retryInfo);

    /// <summary>
    /// Removes the retry budget. Intentionally does NOT clear <c>LastErrorMessage</c> from the
    /// corresponding <see cref="ZenmeBex.Model.Persistent.Server"/> row: the banner shown
    /// on the settings screen (e.g. "UNAUTHORISED") should stay visible until the device pulls
    /// the latest config again, not just because the local retry budget happened to run out.
    /// </summary>
    void Delete();
}
