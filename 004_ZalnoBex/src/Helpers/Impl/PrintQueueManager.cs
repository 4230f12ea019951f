/*
 * Keeps an observable list of print jobs and feeds them one at a time through a single-reader
 * channel to a delivery handler, holding a shared printer lock around each send. New uploads and
 * reloaded stashed failures both enter the list and the channel under one lock, each with a fresh
 * id. On success the job is marked, notified and removed five seconds later. On failure it either
 * waits five minutes for a silent retry, or is marked failed and raises an event whose resolver
 * can retry, redirect, stash or cancel it by id.
 */
using System.Collections.ObjectModel;
using System.Threading.Channels;
using ZenmeBex.DataAccess;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Model;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Print;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Service;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;


namespace ZalnoBex.Helpers.Impl;


public sealed class PrintQueueManager : IPrintQueueManager
{
    /// <summary>
    /// Last issued id, incremented only under _lock, so the first item gets id 1 and later ones
    /// count up from there.
    /// </summary>
    private uint _counter;

    private readonly object _lock = new object(); //lock for QueueItems

    /// <summary>
    /// Unbounded, so writes never wait; SingleReader matches the single ProcessQueueAsync loop that
    /// reads it.
    /// </summary>
    private readonly Channel<PrintQueueItem> _jobChannel = 
        Channel.CreateUnbounded<PrintQueueItem>(new UnboundedChannelOptions()
        {
            SingleReader = true
        });

    private readonly IFileDeliveryHandler _fileDeliveryHandler;
    private readonly IPrinterSynchronizationLock _printerSynchronizationLock;
    private readonly IFailedAccessInfoDAO _failedAccessInfoDAO;
    private readonly IPrinterRepo _printerRepo;
    private readonly IEventBus _eventBus;
    private readonly IPrintJobNotifier _notifier;
    
    public ObservableCollection<PrintQueueItem> QueueItems { get; }

    public PrintQueueManager(IFileDeliveryHandler fileDeliveryHandler, IPrinterSynchronizationLock printerSynchronizationLock,
        IFailedAccessInfoDAO failedAccessInfoDAO, IPrinterRepo printerRepo, IEventBus eventBus, IPrintJobNotifier notifier)
    {
        _fileDeliveryHandler = fileDeliveryHandler;
        _printerSynchronizationLock = printerSynchronizationLock;
        _failedAccessInfoDAO = failedAccessInfoDAO;
        _printerRepo = printerRepo;
        _eventBus = eventBus;
        _notifier = notifier;

        _counter = 0;
        QueueItems = new ObservableCollection<PrintQueueItem>();

        // Both loops are started without being awaited, so the constructor returns before stored
        // failed jobs have been reloaded.
        _ = Task.Run(ProcessQueueAsync);

        _ = Task.Run(AddFailedJobs);
    }

    /// <summary>
    /// Turns each stored failed-access record into a stashed item that retries silently; a record
    /// whose printer is no longer found is skipped and stays stored.
    /// </summary>
    private async Task AddFailedJobs()
    {
        await foreach (var info in _failedAccessInfoDAO.GetAllAsync())
        {
            var printer = await _printerRepo.GetAsync(info.PrinterId);
            if (printer == null) continue;

            lock (_lock)
            {
                _counter++;

                var item = new PrintQueueItem(_counter, printer, info, true)
                {
                    RetrySilently = true
                };

                QueueItems.Add(item);
                EnqueueJob(item);
            }
        }
    }

    /// <summary>
    /// Removes the first item with this id under the lock, then cleans up outside it: a stashed job
    /// loses its stored record, any other job has its input file deleted. An unknown id does
    /// nothing. Because the item leaves the list, a copy still waiting in the channel or in a retry
    /// delay is skipped when read.
    /// </summary>
    public async ValueTask DeleteItemAsync(uint id)
    {
        PrintQueueItem? found = null;
        lock (_lock)
        {
            for (var i = 0; i < QueueItems.Count; i++)
            {
                var item = QueueItems[i];
                if (item.Id == id)
                {
                    QueueItems.RemoveAt(i);
                    found = item;
                    break;
                }
            }
        }

        if (found != null)
        {
            if (found.IsStashed)
            {
                await _failedAccessInfoDAO.DeleteAsync(found.FileInfo);
            }
            else
            {
                File.Delete(found.FileInfo.InputFilePath);
            }
        }
    }

    public void OpenUnavailablePage(uint id)
    {
        var item = FindItem(id);
        if (item != null) RaiseUnavailable(item);
    }

    private void RaiseUnavailable(PrintQueueItem item)
    {
        _eventBus.Event(new ForceUnavailableEvent(item, new JobResolver(this, item.Id)));
    }

    private void RequeueForRetry(uint id)
    {
        var item = FindItem(id);
        if (item != null) RequeueForRetry(item);
    }

    /// <summary>
    /// Points the job at another printer and turns silent retry off, so a further failure raises
    /// the unavailable event again; a stashed job also stores the new printer id.
    /// </summary>
    private async Task RedirectJobAsync(uint id, InstalledPrinter newPrinter)
    {
        var item = FindItem(id);
        if (item == null) return;

        item.RetrySilently = false;
        item.Status = PrintQueueItemStatus.Queued;
        item.Printer = newPrinter;
        item.FileInfo.PrinterId = newPrinter.ServerInfo.Id;
        if (item.IsStashed)
        {
            await _failedAccessInfoDAO.SaveAsync(item.FileInfo);
        }
        EnqueueJob(item);
    }

    /// <summary>
    /// Moves the input file into the directory under the same file name, so "/tmp/a.pdf" with
    /// "/stash" becomes "/stash/a.pdf". The record is saved with that path, and the job then enters
    /// the silent retry loop.
    /// </summary>
    private async Task StashJobAsync(uint id, string directoryPath)
    {
        var item = FindItem(id);
        if (item == null) return;

        var src = item.FileInfo.InputFilePath;
        var dst = Path.Join(directoryPath.AsSpan(), Path.GetFileName(src.AsSpan()));

        File.Move(src, dst);
        item.FileInfo.InputFilePath = dst;
        item.IsStashed = true;
        await _failedAccessInfoDAO.SaveAsync(item.FileInfo);
        RequeueForRetry(item);
    }

    /// <summary>
    /// After five minutes the same item is written to the channel again; if it was deleted
    /// meanwhile, the reader drops it.
    /// </summary>
    private void RequeueForRetry(PrintQueueItem item)
    {
        item.RetrySilently = true;
        item.Status = PrintQueueItemStatus.Retrying;

        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(5));
            EnqueueJob(item);
        });
    }

    private PrintQueueItem? FindItem(uint id)
    {
        lock (_lock)
        {
            foreach (var it in QueueItems)
                if (it.Id == id) return it;
        }
        return null;
    }

    /// <summary>
    /// Throws for an unknown printer before any id is used. Adding to the list and writing to the
    /// channel under one lock keeps list order and channel order the same.
    /// </summary>
    public async ValueTask EnqueueItemAsync(FileUploadInfo fileInfo)
    {
        var printer = await _printerRepo.GetAsync(fileInfo.PrinterId);
        if (printer == null) throw new InvalidOperationException($"Invalid printer ID {fileInfo.PrinterId}");

        lock (_lock)
        {
            _counter++;

            var item = new PrintQueueItem(_counter, printer, fileInfo, false);
            QueueItems.Add(item);
            EnqueueJob(item);
        }
    }

    private void EnqueueJob(PrintQueueItem item)
    {
        _jobChannel.Writer.TryWrite(item);
    }

    private async Task ProcessQueueAsync()
    {
        await foreach (var item in _jobChannel.Reader.ReadAllAsync())
        {
            lock (_lock)
            {
                if (!QueueItems.Contains(item))
                    continue; // The item is no longer in the queue (e.g., it was deleted)
            }

            // The shared printer lock is held for the whole send and released in finally, whether
            // the send succeeds or throws.
            await _printerSynchronizationLock.Lock();

            try
            {
                item.Status = PrintQueueItemStatus.Printing;
                await _fileDeliveryHandler.SendJob(item);

                HandleJobSuccess(item);
            }
            catch (Exception ex) //Catches the async Task, which are set to fail. 
            {
                HandleJobFailure(item, ex);
            }
            finally
            {
                _printerSynchronizationLock.Unlock();
            }
        }
    }

    private void HandleJobSuccess(PrintQueueItem item)
    {
        item.Status = PrintQueueItemStatus.Success;
        _notifier.NotifySuccess(item);

        // The success status stays visible in the list for five seconds before the item is
        // removed, along with its file or stored record.
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            await DeleteItemAsync(item.Id);
        });
    }

    /// <summary>
    /// Reloaded, stashed and retried jobs have RetrySilently set, so they loop every five minutes
    /// without raising the unavailable event.
    /// </summary>
    private void HandleJobFailure(PrintQueueItem item, Exception ex)
    {
        if (item.RetrySilently)
        {
            _notifier.NotifySilentRetry(ex);
            RequeueForRetry(item);
        }
        else
        {
            item.Status = PrintQueueItemStatus.Failed;
            _notifier.NotifyError(item, ex);
            RaiseUnavailable(item);
        }
    }

    /// <summary>
    /// Holds only the id, and each action looks the item up again, so once the job is deleted every
    /// action does nothing.
    /// </summary>
    private sealed class JobResolver : IUnavailableJobResolver
    {
        private readonly PrintQueueManager _manager;
        private readonly uint _id;

        public JobResolver(PrintQueueManager manager, uint id)
        {
            _manager = manager;
            _id = id;
        }

        public void RequeueForRetry() => _manager.RequeueForRetry(_id);

        public Task RedirectAsync(InstalledPrinter newPrinter)
            => _manager.RedirectJobAsync(_id, newPrinter);

        public Task StashAsync(string directoryPath)
            => _manager.StashJobAsync(_id, directoryPath);

        public ValueTask CancelAsync()
            => _manager.DeleteItemAsync(_id);
    }
}
