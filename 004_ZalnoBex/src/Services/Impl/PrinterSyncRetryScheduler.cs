/*
 * Keeps a stored retry counter for silent printer sync and, after a failed run, arms a single
 * delayed re-trigger through the event bus. UpdateAsync first disarms any pending retry. When no
 * retry is wanted it deletes the stored record; otherwise it creates or increments the record and
 * arms again, and past the limit it deletes the record and arms nothing. The armed task waits five
 * minutes, then raises a silent sync event only if it was not cancelled and the record still
 * exists. ShouldForceSyncAsync reads the same record.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Model.Persistent;
using Microsoft.Extensions.Logging;

namespace ZalnoBex.Services.Impl
{
    /// <summary>
    /// Arms and counts a one-arm-at-a-time retry for silent printer sync. UpdateAsync disarms any
    /// pending arm first, then arms it again only if shouldRetry and under MaxRetries. Arming only
    /// schedules — the retry fires later via the event bus.
    /// </summary>
    internal sealed class PrinterSyncRetryScheduler : IPrinterSyncRetryScheduler
    {
        private const int RetryDelayInMinutes = 5;
        /// <summary>
        /// Stored counts run from 0 to 4. The first failure stores 0, and the update that would
        /// make the count 5 deletes the record instead, so at most five retries are armed in a row.
        /// </summary>
        private const int MaxRetries = 5;

        private readonly IEventBus _eventBus;
        private readonly IPrinterSyncRetryStore _retryStore;
        private readonly ILogger<PrinterSyncRetryScheduler> _logger;

        /// <summary>
        /// Holds the source for the one pending retry; Interlocked.Exchange swaps it so that each
        /// source is cancelled and disposed by only one caller.
        /// </summary>
        private CancellationTokenSource? _pendingRetry;

        public PrinterSyncRetryScheduler(
            IEventBus eventBus,
            IPrinterSyncRetryStore retryStore,
            ILogger<PrinterSyncRetryScheduler> logger)
        {
            _eventBus = eventBus;
            _retryStore = retryStore;
            _logger = logger;
        }

        public async ValueTask<bool> ShouldForceSyncAsync()
        {
            var retryInfo = await _retryStore.LoadAsync();
            // Stored counts never reach MaxRetries, so this is true whenever a record exists; a
            // missing record means no retry is in progress.
            return retryInfo is not null && retryInfo.RetryCount < MaxRetries;
        }

        public async ValueTask UpdateAsync(bool shouldRetry)
        {
            // Disarming before the store is read means that a success, or a failure past the
            // limit, leaves nothing armed.
            CancelPendingRetry();

            var retryInfo = await _retryStore.LoadAsync();
            if (!shouldRetry)
            {
                if (retryInfo is not null)
                {
                    // A success ends the retry sequence, so the next failure starts again from
                    // count 0.
                    _retryStore.Delete();
                }
                return;
            }

            if (retryInfo is null)
            {
                retryInfo = new PrinterSyncRetryInfo(0);
            }
            else
            {
                var nextRetryCount = retryInfo.RetryCount + 1;
                if (nextRetryCount >= MaxRetries)
                {
                    _retryStore.Delete();
                    return;
                }

                retryInfo.RetryCount = nextRetryCount;
            }

            // The record is saved before arming, so the delayed task's Exists check can find it.
            await _retryStore.SaveAsync(retryInfo);
            ScheduleRetry();
        }

        public void CancelPendingRetry()
        {
            // Taking the source out of the field first means an overlapping ScheduleRetry or
            // cancel cannot cancel or dispose it a second time.
            var cts = Interlocked.Exchange(ref _pendingRetry, null);
            if (cts is null)
            {
                return;
            }

            cts.Cancel();
            cts.Dispose();
        }

        private void ScheduleRetry()
        {
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            // An arm made meanwhile by an overlapping update is cancelled, so one stays pending.
            var previous = Interlocked.Exchange(ref _pendingRetry, cts);
            previous?.Cancel();
            previous?.Dispose();

            // The task is fire-and-forget, so UpdateAsync returns right after arming; errors
            // inside it are only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Cancelling during the delay throws OperationCanceledException, which the
                    // empty catch below treats as a normal disarm.
                    await Task.Delay(TimeSpan.FromMinutes(RetryDelayInMinutes), token);
                    // Exists is checked again because a later success may have deleted the record
                    // while the delay ran.
                    if (token.IsCancellationRequested || !_retryStore.Exists)
                    {
                        return;
                    }

                    _eventBus.Event(new SynchronizePrintersSilentlyEvent(false, false));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to trigger scheduled printer sync retry");
                }
            }, CancellationToken.None);
        }
    }
}
