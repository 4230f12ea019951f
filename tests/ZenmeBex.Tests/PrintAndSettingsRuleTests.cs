/*
 * These tests cover the print queue's handling of refused jobs, the unavailable-job page, the
 * chunked Graph upload, the settings folder check, overlapping download runs, and the settings
 * working against a locally started cloud server. PrintRuleFakes supplies in-memory parts: a bus
 * that records events for querying by type, a delivery handler that refuses chosen printer ids, a
 * scheduler list, and helpers that make printers and job files. The queue tests join a real JSON
 * failed-access repo and its DAO to a PrintQueueManager, then drive an UnavailableViewModel with
 * the item and resolver from the ForceUnavailableEvent the manager raised. SettingsRuleCloud
 * copies the server and its data into a temp folder, writes a known token, picks a free port and
 * starts the server. Several setups change process-wide state: ConfigManager, CredentialManager,
 * SyncHelper, the MAUI dispatcher and Application.Current.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Maui.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Dispatching;
using ZalnoBex.Callbacks.Impl;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers.Impl;
using ZalnoBex.Model.Enum;
using ZalnoBex.Services.Impl;
using ZalnoBex.ViewModels;
using ZalnoBex.Views;
using ZenmeBex.DataAccess;
using ZenmeBex.DataAccess.Impl;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.FileDelivery.Impl;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Print;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Enum;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Impl;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZenmeBex.Tests;

/// <summary>Small fakes for the interfaces the print queue and the settings use.</summary>
internal static class PrintRuleFakes
{
    /// <summary>
    /// Events may be raised from the queue's background tasks, so the list is locked on every add
    /// and read.
    /// </summary>
    public sealed class Bus : IEventBus
    {
        private readonly List<IEvent> _events = [];

        public void Event<T>(T eventObj) where T : IEvent
        {
            lock (_events) _events.Add(eventObj);
        }

        public List<TEvent> Of<TEvent>()
        {
            // Of returns a copy of the events of one type, so a caller can enumerate it while more
            // events arrive.
            lock (_events) return _events.OfType<TEvent>().ToList();
        }
    }

    /// <summary>
    /// It is never locked, so the queue never waits for a printer synchronization.
    /// </summary>
    public sealed class NoLock : IPrinterSynchronizationLock
    {
        public bool IsLocked => false;
        public Task Lock() => Task.CompletedTask;
        public void Unlock() { }
    }

    /// <summary>
    /// Notifications are dropped; the tests check the item's status and the bus instead.
    /// </summary>
    public sealed class Notifier : IPrintJobNotifier
    {
        public void NotifySuccess(IPrintSessionInfo item) { }
        public void NotifyError(IPrintSessionInfo item, Exception exception) { }
        public void NotifySilentRetry(Exception exception) { }
    }

    /// <summary>
    /// GetAsync matches on the server id and gives null when no printer has it; any bulk install
    /// throws, so a test that reaches installing fails loudly.
    /// </summary>
    public sealed class Printers(params InstalledPrinter[] printers) : IPrinterRepo
    {
        public Task<List<InstalledPrinter>> ListAllAsync() => Task.FromResult(printers.ToList());
        public Task<InstalledPrinter?> GetAsync(int printerId) => Task.FromResult(printers.FirstOrDefault(p => p.ServerInfo.Id == printerId));
        public Task<IPrinterInstallSession> BeginBulkOperationAsync() => throw new NotSupportedException();
    }

    /// <summary>Refuses the jobs of the printers it is given, delivers the others.</summary>
    public sealed class Delivery(params int[] refusingPrinters) : IFileDeliveryHandler
    {
        /// <summary>
        /// The list is guarded by its own lock, and Delivered hands out a copy.
        /// </summary>
        private readonly List<int> _delivered = [];

        public List<int> Delivered
        {
            get { lock (_delivered) return _delivered.ToList(); }
        }

        public Task SendJob(IPrintSessionInfo sessionInfo)
        {
            // A refused printer throws before anything is recorded, so a refused job never appears
            // in Delivered.
            if (refusingPrinters.Contains(sessionInfo.PrinterServerInfo.Id))
                throw new InvalidOperationException("destination refused");
            lock (_delivered) _delivered.Add(sessionInfo.PrinterServerInfo.Id);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Started tasks are kept by name; IsRunning reports membership, and StopAsync removes the
    /// name.
    /// </summary>
    public sealed class Scheduled : IScheduledService
    {
        public List<string> Started { get; } = [];
        public bool IsRunning(string scheduledTaskName) => Started.Contains(scheduledTaskName);
        public void Start(string scheduledTaskName) => Started.Add(scheduledTaskName);
        public Task StopAsync(string scheduledTaskName) { Started.Remove(scheduledTaskName); return Task.CompletedTask; }
    }

    /// <summary>
    /// Picking throws, so the tests set the folder through the view model's Folder property
    /// instead.
    /// </summary>
    public sealed class NoPicker : IFolderPicker
    {
        public Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<FolderPickerResult> PickAsync(string initialPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>The settings page, with the app's resources its XAML names, as the app's start provides them.</summary>
    public static SettingsPage Page(SettingsViewModel vm)
    {
        // The inline dispatcher must be current before the page is built, so its bindings run on
        // the calling thread; the application is created only when none exists, and later pages
        // reuse it.
        DispatcherProvider.SetCurrent(InlineDispatcher.Provider);
        Microsoft.Maui.Controls.Application.Current ??= new ZalnoBex.App(new Bus());
        return new SettingsPage(vm);
    }

    /// <summary>The UI thread's dispatcher on every thread: the page's bindings update at once.</summary>
    private sealed class InlineDispatcher : IDispatcher, IDispatcherProvider
    {
        public static readonly InlineDispatcher Provider = new();
        public bool IsDispatchRequired => false;
        /// <summary>
        /// The action runs synchronously and is reported as dispatched.
        /// </summary>
        public bool Dispatch(Action action) { action(); return true; }
        /// <summary>
        /// Delayed dispatch and timers throw, so any code that needs them fails visibly instead of
        /// waiting.
        /// </summary>
        public bool DispatchDelayed(TimeSpan delay, Action action) => throw new NotSupportedException();
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
        public IDispatcher? GetForCurrentThread() => this;
    }

    /// <summary>
    /// The name "Printer {id}" is what the page's "is not available." text repeats, for example
    /// "Printer 1 is not available.".
    /// </summary>
    public static InstalledPrinter Printer(int id) => new(
        new InstalledPrinterServerInfo { Id = id, Name = $"Printer {id}", DestinationType = Scope.Public, Manufacturer = default },
        new InstalledPrinterLocalInfo(Guid.Empty, "d", null, $"p{id}", InstalledPrinterType.VirtualSpooler));

    /// <summary>
    /// The Guid in "N" format gives each job a unique file name, so jobs in one folder never
    /// collide; the size is read back from disk and is 12 bytes for "%PDF-1.4 job".
    /// </summary>
    public static FileUploadInfo Job(string folder, int printerId)
    {
        var path = Path.Join(folder, $"job-{Guid.NewGuid():N}.pdf");
        File.WriteAllText(path, "%PDF-1.4 job");
        return new FileUploadInfo
        {
            PrinterId = printerId, TargetFileName = "job.pdf", InputFilePath = path, DisplayName = "job.pdf", JobOwner = "anna",
            JobFileSize = new FileInfo(path).Length,
        };
    }

    /// <summary>
    /// This polls up to 100 times, 20 ms apart (about 2 s), then asserts once more, so a timeout
    /// fails the test instead of passing silently.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }
}

/// <summary>
/// The print queue's rules with the failed-access repo as MauiProgram joins it (JSON repo behind the DAO):
/// what a failed job becomes, and what the unavailable page's preserve, redirect and cancel do to it.
/// </summary>
public class PrintRuleQueueTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folders, bus, repo and
    /// delivery.
    /// </summary>
    private readonly TestFolders _folders = new();
    private readonly PrintRuleFakes.Bus _bus = new();
    /// <summary>
    /// The same repo sits behind the manager's DAO and behind the page, so a record either one
    /// writes is seen by the other.
    /// </summary>
    private readonly JsonFailedAccessRepo _repo;
    private readonly InstalledPrinter _refusing = PrintRuleFakes.Printer(1);
    private readonly InstalledPrinter _other = PrintRuleFakes.Printer(2);
    private readonly PrintRuleFakes.Printers _printers;
    private readonly PrintRuleFakes.Delivery _delivery;

    public PrintRuleQueueTests()
    {
        _repo = new JsonFailedAccessRepo(_folders, NullLoggerFactory.Instance, NullLogger<JsonFailedAccessRepo>.Instance);
        _printers = new PrintRuleFakes.Printers(_refusing, _other);
        // Only printer 1 is refused; printer 2 accepts, so it can serve as the redirect target.
        _delivery = new PrintRuleFakes.Delivery(_refusing.ServerInfo.Id);
    }

    private PrintQueueManager CreateManager() => new(_delivery, new PrintRuleFakes.NoLock(),
        new FailedAccessInfoDAO(_repo, NullLogger<FailedAccessInfoDAO>.Instance), _printers, _bus, new PrintRuleFakes.Notifier());

    /// <summary>
    /// A kept job is saved to the repo with its file in the stash before the manager exists, and
    /// the manager then takes it up by itself; a new job is written to the LPD folder and enqueued
    /// directly.
    /// </summary>
    private async Task<PrintQueueManager> QueueRefusedJobAsync(bool keptFromEarlierRun)
    {
        if (keptFromEarlierRun)
            await _repo.SaveAsync(PrintRuleFakes.Job(_folders.StashPath, _refusing.ServerInfo.Id));
        var manager = CreateManager();
        if (!keptFromEarlierRun)
            await manager.EnqueueItemAsync(PrintRuleFakes.Job(_folders.LpdPath, _refusing.ServerInfo.Id));
        return manager;
    }

    /// <summary>
    /// A refused job on the unavailable page, as ForceUnavailableCallback puts it there: a new job comes at
    /// once; a job kept from an earlier run (stashed, retried silently) is opened from the queue window.
    /// </summary>
    private async Task<(PrintQueueManager Manager, PrintQueueItem Item, UnavailableViewModel Page)> RefusedJobOnThePageAsync(bool keptFromEarlierRun)
    {
        var manager = await QueueRefusedJobAsync(keptFromEarlierRun);
        // The item may be Failed (new job) or Retrying (kept job); either way it has been refused
        // once.
        await PrintRuleFakes.WaitUntil(() => manager.QueueItems.Any(i => i.Status is PrintQueueItemStatus.Failed or PrintQueueItemStatus.Retrying));
        var item = manager.QueueItems.Single();
        // A kept job retries silently and raises no event, so the page is opened for it by id, as
        // the queue window does.
        if (keptFromEarlierRun)
            manager.OpenUnavailablePage(item.Id);
        await PrintRuleFakes.WaitUntil(() => _bus.Of<ForceUnavailableEvent>().Count == 1);
        var asked = _bus.Of<ForceUnavailableEvent>().Single();
        // The event must carry the very item that is in the queue, not a copy.
        Assert.Same(item, asked.Item);
        // A fresh page view model receives the event's item and resolver, as
        // ForceUnavailableCallback would pass them on.
        var page = new UnavailableViewModel(NullLogger<UnavailableViewModel>.Instance, _bus, _folders, _repo, _printers);
        await page.EnqueueJobAsync(asked.Item, asked.Resolver);
        return (manager, item, page);
    }

    private async Task SubmitAsync(UnavailableViewModel page, UnavailablePageOption option)
    {
        page.SelectedOption = option;
        await page.SubmitCommand.ExecuteAsync(null);
        // A submit counts as done when no MessageEvent was raised and exactly one ToTrayEvent was.
        Assert.Empty(_bus.Of<MessageEvent>());
        Assert.Single(_bus.Of<ToTrayEvent>());
    }

    [Theory]
    [InlineData(false, PrintQueueItemStatus.Failed, 1)]
    [InlineData(true, PrintQueueItemStatus.Retrying, 0)]
    public async Task AFailedJobAsksTheUserUnlessItRetriesSilently(bool keptFromEarlierRun, PrintQueueItemStatus status, int asked)
    {
        var manager = await QueueRefusedJobAsync(keptFromEarlierRun);

        await PrintRuleFakes.WaitUntil(() => manager.QueueItems.Any(i => i.Status == status));
        // The extra delay gives the manager time to raise a late ForceUnavailableEvent, which
        // would break the count.
        await Task.Delay(50);

        var item = Assert.Single(manager.QueueItems);
        Assert.Equal(status, item.Status);
        Assert.Equal(keptFromEarlierRun, item.RetrySilently);
        Assert.Equal(asked, _bus.Of<ForceUnavailableEvent>().Count);
    }

    [Fact]
    public async Task PreserveMovesTheFileToTheStashAndKeepsItsRecord()
    {
        var (_, item, page) = await RefusedJobOnThePageAsync(keptFromEarlierRun: false);
        var spooled = item.FileInfo.InputFilePath;

        await SubmitAsync(page, UnavailablePageOption.Preserve);

        // Preserve moves the spooled file rather than copying it, and points the single record at
        // the stash with the same file name.
        Assert.False(File.Exists(spooled));
        var kept = Assert.Single(await _repo.ListAllAsync());
        Assert.Equal(Path.Join(_folders.StashPath, Path.GetFileName(spooled)), kept.InputFilePath);
        Assert.True(File.Exists(kept.InputFilePath));
        Assert.True(item.IsStashed);
        Assert.Equal(PrintQueueItemStatus.Retrying, item.Status);
    }

    [Fact]
    public async Task RedirectSendsTheJobToTheOtherPrinterAndUpdatesItsRecord()
    {
        var (_, item, page) = await RefusedJobOnThePageAsync(keptFromEarlierRun: true);
        // The job's own printer, 1, is left out of the redirect targets, so only printer 2 is
        // offered.
        Assert.Equal([_other.ServerInfo.Id], page.Printers.Select(p => p.Id));

        await SubmitAsync(page, UnavailablePageOption.Redirect);

        // The record already points at printer 2 when the submit returns; the delivery itself
        // finishes later.
        Assert.Equal(_other.ServerInfo.Id, Assert.Single(await _repo.ListAllAsync()).PrinterId);
        await PrintRuleFakes.WaitUntil(() => item.Status == PrintQueueItemStatus.Success);
        Assert.Equal([_other.ServerInfo.Id], _delivery.Delivered);
        Assert.Same(_other, item.Printer);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CancelRemovesTheJobItsFileAndItsRecord(bool keptFromEarlierRun)
    {
        // Cancel has to clear the queue, the file and the record, both for a new job and for a
        // kept one.
        var (manager, item, page) = await RefusedJobOnThePageAsync(keptFromEarlierRun);

        await SubmitAsync(page, UnavailablePageOption.Cancel);

        Assert.Empty(manager.QueueItems);
        Assert.False(File.Exists(item.FileInfo.InputFilePath));
        Assert.Empty(await _repo.ListAllAsync());
    }
}

/// <summary>The unavailable page's own rules: no other printer to redirect to, and several jobs in turn.</summary>
public class PrintRuleUnavailablePageTests
{
    /// <summary>
    /// Each page gets a fresh bus, folders and repo, so only the installed printers differ between
    /// cases.
    /// </summary>
    private static UnavailableViewModel Page(PrintRuleFakes.Printers repo) => new(NullLogger<UnavailableViewModel>.Instance,
        new PrintRuleFakes.Bus(), new TestFolders(),
        new JsonFailedAccessRepo(new TestFolders(), NullLoggerFactory.Instance, NullLogger<JsonFailedAccessRepo>.Instance), repo);

    private static PrintQueueItem Job(InstalledPrinter printer) =>
        new(1, printer, PrintRuleFakes.Job(new TestFolders().LpdPath, printer.ServerInfo.Id), false);

    [Theory]
    [InlineData(false)] // the job's printer was removed since
    [InlineData(true)] // the job's printer is the only one installed
    public async Task WithoutAnotherPrinterRedirectIsNotOffered(bool jobPrinterInstalled)
    {
        var printer = PrintRuleFakes.Printer(1);
        // With false, the repo is empty, but the job still holds its printer, so the page can
        // still name it.
        var vm = Page(jobPrinterInstalled ? new PrintRuleFakes.Printers(printer) : new PrintRuleFakes.Printers());

        await vm.EnqueueJobAsync(Job(printer), new Resolver());
        vm.SelectedOption = UnavailablePageOption.Redirect;

        // Even with Redirect chosen, there is no target to choose, and the pull-print option stays
        // off.
        Assert.Empty(vm.Printers);
        Assert.False(vm.IsPullprintEnabled);
        Assert.Null(vm.SelectedPrinter);
        Assert.Equal("Printer 1 is not available.", vm.UnavailableString);
    }

    [Fact]
    public async Task TheNextJobStartsAtPreserveAfterARedirectToItsPrinter()
    {
        var (one, two) = (PrintRuleFakes.Printer(1), PrintRuleFakes.Printer(2));
        var vm = Page(new PrintRuleFakes.Printers(one, two));
        var first = new Resolver();
        await vm.EnqueueJobAsync(Job(one), first);
        await vm.EnqueueJobAsync(Job(two), new Resolver());

        vm.SelectedOption = UnavailablePageOption.Redirect;
        await vm.SubmitCommand.ExecuteAsync(null);

        // No printer was selected, and printer 2 is the only other one, so the page redirected the
        // first job to it.
        Assert.Same(two, first.RedirectedTo);
        Assert.Equal("Printer 2 is not available.", vm.UnavailableString);
        // The next job belongs to printer 2, which can't be its own redirect target, so the option
        // is back at Preserve and no printer is selected.
        Assert.Equal(UnavailablePageOption.Preserve, vm.SelectedOption);
        Assert.Null(vm.SelectedPrinter);
    }

    [Fact]
    public async Task AJobThatFailsToResolveStaysShownAndIsTheOneResolvedNext()
    {
        var (one, two) = (PrintRuleFakes.Printer(1), PrintRuleFakes.Printer(2));
        var vm = Page(new PrintRuleFakes.Printers(one, two));
        var (first, second) = (new Resolver { Fails = true }, new Resolver());
        await vm.EnqueueJobAsync(Job(one), first);
        await vm.EnqueueJobAsync(Job(two), second);

        vm.SelectedOption = UnavailablePageOption.Cancel;
        // The first resolver throws, so the page keeps showing printer 1's job.
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Printer 1 is not available.", vm.UnavailableString);

        first.Fails = false;
        // SelectedOption is still Cancel after the failed submit, so this second submit cancels
        // the same first job, not the second one.
        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.True(first.Cancelled);
        Assert.False(second.Cancelled);
        Assert.Equal("Printer 2 is not available.", vm.UnavailableString);
    }

    /// <summary>
    /// The resolver records what the page asked of it; CancelAsync throws an IOException while
    /// Fails is set, before it marks the job cancelled.
    /// </summary>
    private sealed class Resolver : IUnavailableJobResolver
    {
        public bool Fails { get; set; }
        public bool Cancelled { get; private set; }
        public InstalledPrinter? RedirectedTo { get; private set; }

        public void RequeueForRetry() { }
        public Task StashAsync(string directoryPath) => Task.CompletedTask;

        public Task RedirectAsync(InstalledPrinter newPrinter)
        {
            RedirectedTo = newPrinter;
            return Task.CompletedTask;
        }

        public ValueTask CancelAsync()
        {
            if (Fails)
                throw new IOException("the job's file is in use");
            Cancelled = true;
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>The OneDrive upload through Microsoft Graph's upload session, against a fake Graph.</summary>
public class PrintRuleUploadTests
{
    /// <summary>
    /// This is 16,384,000 bytes; the test file is 1,000 bytes larger, and the test expects it to
    /// take exactly two chunk PUTs.
    /// </summary>
    private const int ChunkSize = 327680 * 50;

    /// <summary>Graph as the client uses it: the site lookup, the upload session and its chunk PUTs.</summary>
    private sealed class FakeGraph : HttpMessageHandler
    {
        public List<string> Requests { get; } = [];
        public MemoryStream Received { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!;
            Requests.Add($"{request.Method} {uri.AbsolutePath}");
            // The site is looked up by the token's Hostname and Site joined with a colon, and the
            // returned id "site-7" must then appear in the drive path.
            if (request.Method == HttpMethod.Get && uri.AbsolutePath == "/v1.0/sites/contoso.sharepoint.com:/sites/print")
                return Json(HttpStatusCode.OK, """{"id":"site-7"}""");
            if (request.Method == HttpMethod.Post && uri.AbsolutePath.EndsWith(":/createUploadSession"))
                return Json(HttpStatusCode.OK, """{"uploadUrl":"https://upload.graph.test/session/1"}""");
            if (request.Method == HttpMethod.Put && uri.Host == "upload.graph.test")
            {
                var range = request.Content!.Headers.ContentRange!;
                // Each chunk must start where the received bytes end, so chunks sent out of order
                // or with gaps fail here.
                Assert.Equal(Received.Length, range.From);
                await request.Content.CopyToAsync(Received, cancellationToken);
                // Only the chunk that ends at the last byte gets 201 with the item id. With
                // 16,385,000 bytes in total, the first PUT ends at 16,383,999 and gets 202; the
                // second ends at 16,384,999, and 16,384,999 + 1 equals the length, so it gets 201.
                return range.To + 1 == range.Length
                    ? Json(HttpStatusCode.Created, """{"id":"item-42","name":"big.pdf"}""")
                    : Json(HttpStatusCode.Accepted, """{"nextExpectedRanges":[]}""");
            }

            // Any other request gets 404, and it stays listed in Requests.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
            new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// The handler is not disposed with each client, so the one FakeGraph keeps recording
        /// across every client made from it.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    [Fact]
    public async Task AFileLargerThanOneChunkArrivesWholeAndItsItemIdIsReturned()
    {
        var content = new byte[ChunkSize + 1000];
        // The seed makes the content repeatable, and the whole byte array is compared after the
        // upload.
        new Random(7).NextBytes(content);
        var path = Path.Join(new TestFolders().LpdPath, "big.pdf");
        await File.WriteAllBytesAsync(path, content);
        var graph = new FakeGraph();
        var token = new PersonalDestToken
        {
            TokenType = "Bearer", AccessToken = "graph-token", Hostname = "contoso.sharepoint.com", Site = "/sites/print",
        };
        using var client = new SitedOneDriveUploadClient(NullLoggerFactory.Instance, new Factory(graph), token);

        // The folder "Jobs" and the target file name become the "root:/Jobs/big.pdf" part of the
        // upload session path.
        var result = await client.UploadFileAsync("Jobs", new FileUploadInfo
        {
            PrinterId = 1, TargetFileName = "big.pdf", InputFilePath = path, DisplayName = "big.pdf", JobOwner = "anna", JobFileSize = content.Length,
        });

        Assert.Equal("item-42", result.FileId);
        Assert.Equal(content, graph.Received.ToArray());
        Assert.Equal(
        [
            "GET /v1.0/sites/contoso.sharepoint.com:/sites/print",
            "POST /v1.0/sites/site-7/drive/root:/Jobs/big.pdf:/createUploadSession",
            "PUT /session/1",
            "PUT /session/1",
        ], graph.Requests);
    }
}

/// <summary>The settings page's folder check: a folder that isn't there is neither saved nor downloaded to.</summary>
public class SettingsRuleFolderTests
{
    /// <summary>
    /// The bus and the scheduler are shared within one test, so a test can inspect what the view
    /// model and the service did.
    /// </summary>
    private readonly PrintRuleFakes.Bus _bus = new();
    private readonly PrintRuleFakes.Scheduled _scheduled = new();

    private SettingsViewModel CreateViewModel() =>
        new(NullLogger<SettingsViewModel>.Instance, _bus, new PrintRuleFakes.NoPicker(), _scheduled);

    [Fact]
    public void AMissingFolderShowsAnErrorAndBlocksSaveAndStart()
    {
        var vm = CreateViewModel();
        vm.SelectedScanWorkflow = new ScanWorkflow { Id = 1, Name = "Invoices" };
        var folder = Path.Join(new TestFolders().Root, "scans");

        // Setting a folder that does not exist sets FolderError and turns off both save and start.
        vm.Folder = folder;

        Assert.NotEqual("", vm.FolderError);
        Assert.False(vm.CanSaveSetting);
        Assert.False(vm.CanStartDownload);

        Directory.CreateDirectory(folder);
        // The folder is checked again when the page is navigated to, which the test does after
        // creating the folder.
        vm.ContentPage_NavigatedTo();

        Assert.Equal("", vm.FolderError);
        Assert.True(vm.CanSaveSetting);
        Assert.True(vm.CanStartDownload);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AFolderThatCantBeMadeIsNotSavedAndNothingStarts(bool startDownloading)
    {
        var folders = new TestFolders();
        ConfigManager.Init(folders.SettingsDirectory);
        // The folder below sits under a regular file, so it can never be created.
        var file = Path.Join(folders.Root, "a-file");
        await File.WriteAllTextAsync(file, "");
        var vm = CreateViewModel();
        vm.Folder = Path.Join(file, "scans");
        vm.SelectedScanWorkflow = new ScanWorkflow { Id = 1, Name = "Invoices" };
        var service = new SettingsService(PrintRuleFakes.Page(vm), vm, _bus, NullLogger<SettingsService>.Instance, _scheduled);

        if (startDownloading)
            await service.StartDownloading();
        else
            service.SaveConfig();

        // Both paths must report exactly one failure, start no task and leave ConfigManager with
        // no saved config.
        Assert.Single(_bus.Of<SaveConfigFailedEvent>());
        Assert.Empty(_bus.Of<SaveConfigSuccessEvent>());
        Assert.Empty(_scheduled.Started);
        Assert.Null(ConfigManager.Config);
    }
}

/// <summary>Only one scanned-document download runs at a time: an overlapping run is skipped.</summary>
public class SettingsRuleDownloadOverlapTests
{
    private sealed class TestDownloadEvent : IEvent
    {
    }

    private sealed class SlowDownload : IDownloadDocumentsService
    {
        /// <summary>
        /// With asynchronous continuations, SetResult does not run the end of the download inline
        /// on the test thread.
        /// </summary>
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Runs are counted with Interlocked, because the callbacks start them on other threads.
        /// </summary>
        public int Runs;

        public async Task DownloadDocuments()
        {
            Interlocked.Increment(ref Runs);
            await Release.Task;
        }
    }

    [Fact]
    public async Task ARunIsSkippedWhileTheLastOneIsStillGoing()
    {
        var service = new SlowDownload();
        // Every call uses a new callback instance, so the overlap check has to hold across
        // instances.
        DownloadDocumentsCallback<TestDownloadEvent> Callback() => new(NullLogger<DownloadDocumentsCallback<TestDownloadEvent>>.Instance, service);

        Callback().Callback(new TestDownloadEvent());
        await PrintRuleFakes.WaitUntil(() => service.Runs == 1);
        Callback().Callback(new TestDownloadEvent());
        // This gives a second run that was wrongly started time to show in the count.
        await Task.Delay(100);
        Assert.Equal(1, service.Runs);

        service.Release.SetResult();
        await Task.Delay(100);
        // Once the first run has ended, the next callback starts a run again.
        Callback().Callback(new TestDownloadEvent());
        await PrintRuleFakes.WaitUntil(() => service.Runs == 2);
    }
}

/// <summary>
/// The cloud stand-in on a free port of 5700-5799, run from a copy of its build output, as it writes its
/// scans.json when a scanned job is deleted.
/// </summary>
public sealed class SettingsRuleCloud : IAsyncLifetime
{
    private Process? _cloud;

    /// <summary>
    /// The folder is created when the fixture is built, before InitializeAsync copies anything into
    /// it.
    /// </summary>
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("settings-cloud-").FullName;

    public int Port { get; private set; }

    public Uri BaseUri => new($"http://127.0.0.1:{Port}/");

    public const string Token = "settings-rule-token";

    public async Task InitializeAsync()
    {
        // The server's files and data.json are copied, so the tests never change the files in the
        // build output.
        foreach (var file in System.IO.Directory.GetFiles(AppContext.BaseDirectory, "CloudServer.*").Append(Path.Join(AppContext.BaseDirectory, "data.json")))
            File.Copy(file, Path.Join(Directory, Path.GetFileName(file)));
        System.IO.Directory.CreateDirectory(Path.Join(Directory, "scans"));
        foreach (var file in System.IO.Directory.GetFiles(Path.Join(AppContext.BaseDirectory, "scans")))
            File.Copy(file, Path.Join(Directory, "scans", Path.GetFileName(file)));
        ResetScans();
        // The token the tests are signed in with, kept as the cloud keeps the tokens its sign-in issues.
        var data = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Join(Directory, "data.json")))!;
        // The tokens array is replaced with a single token, valid for a day, for the test account.
        data["tokens"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
        {
            ["accessToken"] = Token, ["email"] = "anna@zenmebex.test", ["dataCenter"] = "localhost:5443", ["expiresAt"] = DateTimeOffset.UtcNow.AddDays(1),
        });
        File.WriteAllText(Path.Join(Directory, "data.json"), data.ToJsonString());

        // The 100 ports from 5700 are tried in random order, and the first that can be bound on
        // loopback is used.
        Port = Enumerable.Range(5700, 100).OrderBy(_ => Random.Shared.Next()).First(IsFree);
        _cloud = Process.Start(new ProcessStartInfo("dotnet", ["CloudServer.dll", "--urls", BaseUri.ToString()])
        {
            WorkingDirectory = Directory, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Output and errors are read asynchronously and thrown away, so the server never blocks on
        // a full pipe.
        _cloud.OutputDataReceived += (_, _) => { };
        _cloud.ErrorDataReceived += (_, _) => { };
        _cloud.BeginOutputReadLine();
        _cloud.BeginErrorReadLine();
        // This tries up to 200 connections, 50 ms apart, and returns on the first success; if none
        // succeeds, it throws with the port.
        for (var i = 0; i < 200; i++)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(50);
            }
        }

        throw new TimeoutException($"The cloud stand-in did not listen on {Port}");
    }

    /// <summary>The stand-in's scans as it ships them; it reads the file on each request.</summary>
    public void ResetScans() => File.Copy(Path.Join(AppContext.BaseDirectory, "scans.json"), Path.Join(Directory, "scans.json"), overwrite: true);

    /// <summary>
    /// Reads the "id" of every entry in the "jobs" array of the current scans.json.
    /// </summary>
    public List<int> ScanJobIds() => JsonDocument.Parse(File.ReadAllText(Path.Join(Directory, "scans.json")))
        .RootElement.GetProperty("jobs").EnumerateArray().Select(j => j.GetProperty("id").GetInt32()).ToList();

    private static bool IsFree(int port)
    {
        try
        {
            // The port counts as free if a listener can start on it; the listener is stopped at
            // once so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public Task DisposeAsync()
    {
        // The whole process tree is killed, and the method waits until it has exited.
        _cloud?.Kill(entireProcessTree: true);
        _cloud?.WaitForExit();
        return Task.CompletedTask;
    }
}

/// <summary>
/// The settings against the cloud stand-in, signed in with a token it accepts: the workflow list with a
/// wrong password, and the download the saved settings drive (DownloadDocumentsService → SyncHelper).
/// </summary>
public class SettingsRuleCloudTests : IClassFixture<SettingsRuleCloud>
{
    private readonly SettingsRuleCloud _cloud;
    private readonly TestFolders _folders = new();
    private readonly PrintRuleFakes.Bus _bus = new();
    private readonly SettingsViewModel _vm;
    private readonly SettingsService _service;

    /// <summary>
    /// The class fixture's server is shared by the tests in this class, so each test first restores
    /// the scans an earlier one may have deleted.
    /// </summary>
    public SettingsRuleCloudTests(SettingsRuleCloud cloud)
    {
        _cloud = cloud;
        cloud.ResetScans();
        // As LifeCycleService does at the app's start, on the app's data folder.
        CredentialManager.Init(_folders.DataDirectory);
        SyncHelper.SetConfigDir(_folders.DataDirectory, false);
        // The token is stored for the server's address with an expiry an hour ahead, so every call
        // made through the credentials is signed in.
        CredentialManager.SaveCredentials(cloud.BaseUri, new OAuth2Token { AccessToken = SettingsRuleCloud.Token, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) }, null);
        var scheduled = new PrintRuleFakes.Scheduled();
        _vm = new SettingsViewModel(NullLogger<SettingsViewModel>.Instance, _bus, new PrintRuleFakes.NoPicker(), scheduled);
        _service = new SettingsService(PrintRuleFakes.Page(_vm), _vm, _bus, NullLogger<SettingsService>.Instance, scheduled);
    }

    /// <summary>
    /// A wrong password still lists "All"; the right one lists three more workflows, and neither
    /// case raises a sign-in request.
    /// </summary>
    [Theory]
    [InlineData("wrong", new[] { "All" })]
    [InlineData("contracts-2026", new[] { "All", "Invoices", "Contracts", "Receipts" })]
    public async Task AWrongWorkflowPasswordListsOnlyAllAndDoesNotAskToSignIn(string password, string[] listed)
    {
        _vm.WorkflowPassword = password;

        await _service.RefreshFlows();

        Assert.Equal(listed, _vm.ScanWorkflows.Select(w => w.Name));
        Assert.Equal("All", _vm.SelectedScanWorkflow?.Name);
        Assert.True(_vm.IsRefreshEnabled);
        Assert.Empty(_bus.Of<ReloginDialogEvent>());
    }

    [Theory]
    [InlineData(false, new[] { 101, 102, 201, 301 })]
    [InlineData(true, new[] { 201, 301 })]
    public async Task TheWorkflowsScansArriveOnceAndLeaveTheCloudWhenAsked(bool deleteAfterDownload, int[] leftInCloud)
    {
        var folder = Path.Join(_folders.Root, "downloads");
        _vm.Folder = folder;
        _vm.SelectedScanWorkflow = new ScanWorkflow { Id = 1, Name = "Invoices" };
        _vm.DeleteAfterDownload = deleteAfterDownload;
        // SaveConfig stores the folder, workflow 1 and the delete choice that
        // DownloadDocumentsService reads.
        _service.SaveConfig();
        var downloader = new DownloadDocumentsService(NullLoggerFactory.Instance);

        await downloader.DownloadDocuments();
        // A second run must download nothing new, so the folder still holds only the two invoices,
        // with no duplicates.
        await downloader.DownloadDocuments();

        Assert.Equal(["invoice-1001.pdf", "invoice-1002.pdf"], System.IO.Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal(await File.ReadAllBytesAsync(Path.Join(_cloud.Directory, "scans", "invoice-1001.pdf")),
            await File.ReadAllBytesAsync(Path.Join(folder, "invoice-1001.pdf")));
        // With deleting on, 101 and 102 leave the cloud and 201 and 301 stay, so the two invoices
        // were jobs 101 and 102.
        Assert.Equal(leftInCloud, _cloud.ScanJobIds());
    }
}
