namespace ZalnoBex.Services;

/// <summary>
/// Mediates the retry-on-failure policy for the printer sync: tracks a small bounded retry
/// budget per (server, username) pair, schedules the next forced sync attempt via a platform-
/// specific mechanism (RTC alarm on Android, plain <see cref="System.Threading.PeriodicTimer"/>
/// elsewhere), and decides whether a given periodic timer fire is an "own" forced-retry tick or
/// real user/BLE activity.
/// </summary>
public interface IPrinterSyncRetryScheduler
{
    /// <summary>
    /// Called once at the very start of a sync's main job, before any sync work. Returns
    /// <c>true</c> if a pending retry exists and we should run this sync in forced mode.
    /// Always flushes the "awaiting forced tick" latch so a previous emergency CTS cancel can
    /// never leak forcing across two consecutive syncs.
    /// </summary>
    ValueTask<bool> ShouldForceSyncAsync();

    /// <summary>
    /// Called in the main sync job's <c>finally</c> block. Decides whether to schedule a
    /// forced retry alarm based on <paramref name="shouldRetry"/> and the persisted retry budget.
    /// Resets the bounce-flag latch for the next sync cycle.
    /// </summary>
    ValueTask UpdateAsync(bool shouldRetry);

    /// <summary>
    /// Emergency cancel for the pending periodic tick and any alarm chaining. Called on
    /// connection loss, ViewModel dispose, and OS suspend transitions. Does NOT touch the
    /// persisted retry store: the next BLE/BT connection on this server will call
    /// <see cref="ShouldForceSyncAsync"/> to pick it back up.
    /// </summary>
    void CancelPendingRetry();
}
