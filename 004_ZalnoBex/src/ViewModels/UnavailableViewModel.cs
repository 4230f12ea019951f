/*
 * Lets the user settle print jobs whose printer is unavailable, one job at a time, by keeping,
 * redirecting or cancelling each. EnqueueJobAsync adds jobs to a queue and loads the installed
 * printers when the first job arrives. The job at the head of the queue sets the page text and the
 * redirect list, which leaves out that job's own printer. Submit applies the chosen option through
 * the job's resolver, removes the job and then shows the next one, or returns to the tray once the
 * queue is empty. A one-slot semaphore serialises ResetQueue, EnqueueJobAsync and Submit over the
 * queue and the printer cache.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalnoBex.Event.Impl;
using ZalnoBex.Model;
using ZalnoBex.Model.Enum;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Service;
using ZenmeBex.DataAccess;
using ZenmeBex.Print;
using ZenmeBex.Model.Persistent;
using System.Runtime.InteropServices;

namespace ZalnoBex.ViewModels
{
    public partial class UnavailableViewModel : ObservableObject
    {
        /// <summary>
        /// Pairs a job's session details with the resolver that carries out the user's choice for
        /// it.
        /// </summary>
        private sealed record QueuedJob(IPrintSessionInfo Info, IUnavailableJobResolver Resolver);
        /// <summary>
        /// Holds one wrapper per installed printer for as long as a queue lasts, so the wrappers,
        /// and their selected flags, carry from job to job until the cache is dropped.
        /// </summary>
        private sealed class PrinterCache(InstalledPrinterWrapper[] printers)
        {
            private readonly InstalledPrinterWrapper[] _printers = printers;
        
            /// <summary>
            /// Returns the full array when no printer has excludedId. Otherwise it returns a new
            /// array without that printer, so the bound list sees a new value.
            /// </summary>
            public IReadOnlyList<InstalledPrinterWrapper> GetPrinters(int excludedId)
            {
                ReadOnlySpan<InstalledPrinterWrapper> printers = _printers;

                // Stays -1 when no printer matches. The scan stops at the first match, so only one
                // entry is left out even if ids repeat.
                int excludedIndex = -1;
                for (int i = 0; i < printers.Length; i++)
                {
                    if (printers[i].Id != excludedId)
                    {
                        continue;
                    }
                    excludedIndex = i;
                    break;
                }

                if (excludedIndex == -1)
                {
                    // Hands back the cached array itself, with no copy, when the job's printer is
                    // not installed.
                    return _printers;
                }

                // Exactly one entry is removed, so the result holds one slot fewer than the list.
                var result = new InstalledPrinterWrapper[printers.Length - 1];
                Span<InstalledPrinterWrapper> destination = result;

                if (excludedIndex > 0)
                {
                    // With four printers and the match at index 1, this copies index 0. The next
                    // copy then moves indexes 2 and 3 into slots 1 and 2 of the three-slot result.
                    printers[..excludedIndex].CopyTo(destination);
                }
                if (excludedIndex < printers.Length)
                {
                    // When the match is the last entry, the source range is empty and nothing is
                    // copied.
                    printers[(excludedIndex + 1)..].CopyTo(destination[excludedIndex..]);
                }
                return result;
            }
        }

        private readonly ILogger<UnavailableViewModel> _logger;
        private readonly IEventBus _eventBus;
        private readonly IAppFolderSupplier _appFolderSupplier;
        private readonly IFailedAccessRepo _failedAccessRepo;
        private readonly IPrinterRepo _printerRepo;
        /// <summary>
        /// A count of one makes it a mutual-exclusion lock that can be held across awaits.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        
        /// <summary>
        /// The head is the job shown on the page. It is removed only after Submit has resolved it.
        /// </summary>
        private readonly Queue<QueuedJob> _queue = new();
        /// <summary>
        /// Built on the first enqueue and dropped when the queue empties or is reset, so UpdateUi
        /// can rely on it whenever a job is queued.
        /// </summary>
        private PrinterCache? _printerCache = null;

        [ObservableProperty]
        public partial UnavailablePageOption SelectedOption { get; set; }

        [ObservableProperty]
        public partial InstalledPrinterWrapper? SelectedPrinter { get; set; }

        [ObservableProperty]
        public partial string UnavailableString { get; set; } = "ZenmeBex is unavailable.";

        [ObservableProperty]
        public partial string UnavailableJob { get; set; } = "";

        /// <summary>
        /// UpdateUi turns this off when no other printer is left to redirect to.
        /// </summary>
        [ObservableProperty]
        public partial bool IsPullprintEnabled { get; set; } = true;

        [ObservableProperty]
        public partial IReadOnlyList<InstalledPrinterWrapper> Printers { get; set; } = [];

        public UnavailableViewModel(ILogger<UnavailableViewModel> logger, IEventBus eventBus, IAppFolderSupplier appFolderSupplier, IFailedAccessRepo failedAccessRepo, IPrinterRepo printerRepo)
        {
            _logger = logger;
            _eventBus = eventBus;
            _appFolderSupplier = appFolderSupplier;
            _failedAccessRepo = failedAccessRepo;
            _printerRepo = printerRepo;
        }

        /// <summary>
        /// Drops the waiting jobs and the printer list but leaves the displayed properties as they
        /// are. The next enqueue reloads the printers and shows its job as the first.
        /// </summary>
        internal async Task ResetQueue()
        {
            await _semaphore.WaitAsync();
            try
            {
                _queue.Clear();
                _printerCache = null;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to clear unavailable printer queue");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        internal async Task EnqueueJobAsync(IPrintSessionInfo info, IUnavailableJobResolver resolver)
        {
            await _semaphore.WaitAsync();
            try
            {
                // Loading under the lock keeps two concurrent enqueues from reading the repository
                // twice. If the read throws, the exception leaves this method and the job is not
                // queued.
                if (_printerCache is null)
                {
                    var printersList = await _printerRepo.ListAllAsync();
                    _printerCache = GetPrinterCache(printersList);
                }

                _queue.Enqueue(new QueuedJob(info, resolver));
                // Only a job that enters an empty queue is shown at once. Later jobs wait until
                // Submit reaches them.
                if (_queue.Count == 1)
                {
                    UpdateUi(info, null);
                    SelectedOption = UnavailablePageOption.Preserve;
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private void UpdateUi(IPrintSessionInfo info, IPrintSessionInfo? previous)
        {
            var printerInfo = info.PrinterServerInfo;
            var id = printerInfo.Id;
            // A null previous always rebuilds the list. Otherwise the list is rebuilt only when
            // the printer id changes.
            if (previous is null || id != previous.PrinterServerInfo.Id)
            {
                Printers = _printerCache!.GetPrinters(id);
                IsPullprintEnabled = Printers.Count > 0;
            }

            UnavailableString = printerInfo.Name + " is not available.";
            UnavailableJob = "Job: " + info.FileInfo.DisplayName;
        }

        partial void OnSelectedOptionChanged(UnavailablePageOption oldValue, UnavailablePageOption newValue)
        {
            // Choosing Redirect preselects the first printer when none is chosen, and leaving
            // Redirect clears the choice. Setting the printer calls OnSelectedPrinterChanged,
            // which sets Redirect again, but the generated setter ignores an equal value, so the
            // two handlers do not loop.
            if (newValue == UnavailablePageOption.Redirect)
            {
                if (SelectedPrinter is null && Printers.Count > 0)
                {
                    SelectedPrinter = Printers[0];
                }
            }
            else if (oldValue == UnavailablePageOption.Redirect)
            {
                SelectedPrinter = null;
            }
        }

        partial void OnSelectedPrinterChanged(InstalledPrinterWrapper? oldValue, InstalledPrinterWrapper? newValue)
        {
            // Moves the selected flag from the old wrapper to the new one.
            oldValue?.SetNotSelected();
            newValue?.SetSelected();
            // Picking a printer while none was chosen switches the option to Redirect. Clearing
            // the printer leaves the option as it is.
            if (oldValue is null && newValue is not null)
            {
                SelectedOption = UnavailablePageOption.Redirect;
            }
        }

        [RelayCommand]
        private async Task Submit()
        {
            await _semaphore.WaitAsync();
            try
            {
                // The job leaves the queue once it is resolved. If resolving throws, the catch
                // reports it and the job stays shown, so it can be chosen for again.
                if (!_queue.TryPeek(out var job))
                {
                    return;
                }
                await SubmitAsync(job);
                _queue.Dequeue();

                if (_queue.TryPeek(out var nextJob))
                {
                    // Passing the finished job lets UpdateUi skip the list rebuild when both jobs
                    // target the same printer. The choice starts at Preserve, as for the first job.
                    UpdateUi(nextJob.Info, job.Info);
                    SelectedOption = UnavailablePageOption.Preserve;
                }
                else
                {
                    // With nothing left to resolve, the app returns to the tray. The next queue
                    // reads the installed printers anew.
                    _printerCache = null;
                    _eventBus.Event(new ToTrayEvent());
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "An error occurred");
                // Shows the error text to the user through the event bus. The finally block still
                // releases the semaphore.
                _eventBus.Event(new MessageEvent("An error occurred - " + e.Message, false));
            }
            finally
            {
                _semaphore.Release();
            }
        }

        private async Task SubmitAsync(QueuedJob job)
        {
            var (info, resolver) = job;
            // Uses the option and printer chosen at the moment of submission.
            switch (SelectedOption)
            {
                case UnavailablePageOption.Preserve:
                    // A job that is already stashed is not stashed again. A job marked to retry
                    // silently is stashed but RequeueForRetry is not called for it.
                    if (!info.IsStashed)
                    {
                        await resolver.StashAsync(_appFolderSupplier.StashPath);
                    }
                    if (!info.RetrySilently)
                    {
                        resolver.RequeueForRetry();
                    }
                    break;

                case UnavailablePageOption.Redirect:
                    // Redirecting with no printer chosen throws. Submit catches and reports the
                    // exception, and the job stays queued.
                    var printer = SelectedPrinter?.Printer ?? throw new InvalidOperationException("No printer to redirect to");
                    await resolver.RedirectAsync(printer);
                    break;
                    
                case UnavailablePageOption.Cancel:
                    await resolver.CancelAsync();
                    break;
            }
        }
        
        private static PrinterCache GetPrinterCache(List<InstalledPrinter> printersList)
        {
            // AsSpan reads the list's backing array directly, so the list must not change during
            // the loop.
            var installedPrinters = CollectionsMarshal.AsSpan(printersList);
            var wrappers = new InstalledPrinterWrapper[installedPrinters.Length];
            for (int i = 0; i < installedPrinters.Length; i++)
            {
                // Each installed printer gets a fresh wrapper, so every new cache starts with
                // nothing selected.
                wrappers[i] = new InstalledPrinterWrapper(installedPrinters[i]);
            }

            return new PrinterCache(wrappers);
        }
    }
}
