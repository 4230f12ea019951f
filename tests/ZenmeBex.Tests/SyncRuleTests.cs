/*
 * Rule tests for printer synchronisation at four levels: the sync manager resolved from a service
 * collection wired like the app's, the two install scopes on their own, the retry scheduler on its
 * file store, and the legacy SQLite migrator. SyncFakes supplies the shared pieces: printers built
 * from an id, JSON repos over a test data folder, a seeding helper, and recorders for the
 * operating system, the worker and the event bus. In SyncManagerRuleTests an HttpListener on a
 * local port answers each request with the current _printers list or a 401, while tests switch the
 * worker's availability between syncs. Each class owns a TestFolders root and deletes it in
 * Dispose.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SQLite;
using ZalnoBex.Event.Impl;
using ZalnoBex.Ipc;
using ZalnoBex.Services;
using ZalnoBex.Services.Impl;
using ZalnoBex.ViewModels;
using ZenmeBex.ConfigSections;
using ZenmeBex.DataAccess;
using ZenmeBex.DataAccess.Impl;
using ZenmeBex.Event;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Exceptions;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipc.ResponseHandling;
using ZenmeBex.Ipp;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.LegacyDb;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Print.Ipp.Server;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Enum;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Impl;

namespace ZenmeBex.Tests;

/// <summary>Small fakes and helpers shared by the printer-sync rule tests.</summary>
internal static class SyncFakes
{
    /// <summary>
    /// Host of every InstalledPrinter that Installed builds; the install scopes get the same Uri,
    /// so seeded and newly installed printers share one cloud host.
    /// </summary>
    public static readonly Uri Cloud = new("https://cloud.sync.test");

    /// <summary>
    /// The name and address follow the id, e.g. Listed(2) is named P2 at printer-2.test; each call
    /// creates a new driver Guid, so two calls never share a driver.
    /// </summary>
    public static PrintSpooler Listed(int id) => new()
    {
        Id = id, Name = $"P{id}", Scope = Scope.Remote, Address = $"printer-{id}.test",
        Driver = new Driver { Id = Guid.NewGuid(), Name = "native" },
    };

    /// <summary>
    /// Wraps Listed(id) as a printer already installed from the Cloud host, with a local record of
    /// type NetworkDevice whose OS name equals the cloud name.
    /// </summary>
    public static InstalledPrinter Installed(int id) => new(Cloud.Host, new InstalledPrinterServerInfo(Listed(id)),
        new InstalledPrinterLocalInfo(Guid.NewGuid(), "native", null, $"P{id}", InstalledPrinterType.NetworkDevice));

    public static JsonPrinterRepo PrinterRepo(IDataFolderProvider folders) =>
        new(folders, NullLoggerFactory.Instance, NullLogger<JsonPrinterRepo>.Instance);

    public static JsonPrintDriverRepo DriverRepo(IDataFolderProvider folders) =>
        new(folders, NullLoggerFactory.Instance, NullLogger<JsonPrintDriverRepo>.Instance);

    /// <summary>
    /// Writes all ids in one bulk session; the repo should not be read before FinishSessionAsync
    /// has completed.
    /// </summary>
    public static async Task SeedAsync(IPrinterRepo repo, params int[] ids)
    {
        var session = await repo.BeginBulkOperationAsync();
        foreach (var id in ids)
            session.SavePrinter(Installed(id));
        await session.FinishSessionAsync();
    }

    /// <summary>
    /// Server ids of everything the repo lists, sorted ascending so assertions like new[] { 1 } do
    /// not depend on storage order.
    /// </summary>
    public static async Task<int[]> IdsAsync(IPrinterRepo repo) =>
        (await repo.ListAllAsync()).Select(p => p.ServerInfo.Id).Order().ToArray();

    /// <summary>The machine-wide folders, under a temporary root instead of /etc.</summary>
    public sealed class Folders(string root) : IFolderSupplier
    {
        public string RootDirPath => root;
        /// <summary>
        /// Each path property except RootDirPath creates its folder on read, so code under test can
        /// write there at once; CreateDirectory returns an existing folder unchanged.
        /// </summary>
        public string DriverPath => Directory.CreateDirectory(Path.Join(root, "drivers")).FullName;
        public string LogPath => Directory.CreateDirectory(Path.Join(root, "logs")).FullName;
        public string PersistencePath => Directory.CreateDirectory(Path.Join(root, "Persistence")).FullName;
    }

    /// <summary>The operating system's printers: every call succeeds; removals are recorded.</summary>
    public sealed class SystemPrinters : ISystemPrinterManager
    {
        /// <summary>
        /// Server ids in uninstall order; a sync that removes printer 2 leaves [2] here.
        /// </summary>
        public List<int> Uninstalled { get; } = [];

        public ValidationResult ValidateAccessRights() => ValidationResult.Success();
        public bool NeedsElevatedPermissions(InstalledPrinterServerInfo spooler, InstalledPrinter installedPrinter) => false;
        /// <summary>
        /// Reports no list of driver names (null), and IsDriverInstalled reports false for every
        /// driver.
        /// </summary>
        public ValueTask<IReadOnlySet<string>?> ListInstalledDriverNamesAsync(CancellationToken cancellationToken = default) => new((IReadOnlySet<string>?)null);
        public bool IsDriverInstalled(Driver driver) => false;
        public ValueTask SetAsDefaultPrinterAsync(string nameInOs) => ValueTask.CompletedTask;

        /// <summary>
        /// Succeeds with local info taken from the spooler's own driver and name; Driver is
        /// dereferenced with !, so a spooler without a driver throws here.
        /// </summary>
        public ValueTask<PrinterInstallResult> InstallPrinterAsync(PrintSpooler spooler, InstalledPrinterType type, CancellationToken cancellationToken = default) =>
            new(new PrinterInstallResult(new InstalledPrinterLocalInfo(spooler.Driver!.Id, spooler.Driver.Name, null, spooler.Name, type)));

        public ValueTask<PrinterUninstallResult> UninstallPrinterAsync(InstalledPrinter installedPrinter, CancellationToken cancellationToken = default)
        {
            Uninstalled.Add(installedPrinter.ServerInfo.Id);
            return new(new PrinterUninstallResult(true));
        }

        /// <summary>
        /// Handled as a fresh install that keeps the printer's existing local type.
        /// </summary>
        public ValueTask<PrinterInstallResult> UpdatePrinterAsync(InstalledPrinter installedPrinter, PrintSpooler spooler, CancellationToken cancellationToken = default) =>
            InstallPrinterAsync(spooler, installedPrinter.LocalInfo.Type, cancellationToken);
    }

    /// <summary>The worker's side of the elevated operations: installs succeed, the commit's kept ids are recorded.</summary>
    public sealed class Worker : IElevatedPrinterOperations
    {
        /// <summary>
        /// Null until CommitSyncAsync runs; then the kept ids, sorted ascending.
        /// </summary>
        public List<int>? Kept { get; private set; }

        /// <summary>
        /// A driver counts as native when it has no DownloadUrl; giving one a DownloadUrl makes it
        /// a driver to install.
        /// </summary>
        public bool IsNative(Driver driver) => driver.DownloadUrl is null;
        public Task<PrinterDriverUploadResponse> InstallDriverAsync(Driver driver, CancellationToken cancellationToken) => Task.FromResult(PrinterDriverUploadResponse.Success());

        public Task<PrinterElevatedInstallResponse> InstallPrinterAsync(PrintInstallRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(PrinterElevatedInstallResponse.Success(new InstalledPrinterLocalInfo(
                request.Spooler.Driver!.Id, request.Spooler.Driver.Name, null, request.Spooler.Name, request.PrinterType)));

        public Task<PrinterUninstallResult> UninstallPrinterAsync(InstalledPrinter spooler, CancellationToken cancellationToken) => Task.FromResult(new PrinterUninstallResult(true));
        public Task<PrinterSyncAck> PruneDriversAsync(CancellationToken cancellationToken) => Task.FromResult(new PrinterSyncAck { Success = true });
        public Task<PrinterSyncAck> BeginSyncAsync(CancellationToken cancellationToken) => Task.FromResult(new PrinterSyncAck { Success = true });

        public Task<PrinterSyncAck> CommitSyncAsync(IReadOnlyCollection<int> keptPrinterIds, CancellationToken cancellationToken)
        {
            Kept = keptPrinterIds.Order().ToList();
            // Always reports P2 as removed, whatever was kept; that is the name Listed(2) gives,
            // matching printer 2 from SeedAsync.
            return Task.FromResult(new PrinterSyncAck { Success = true, RemovedPrinters = ["P2"] });
        }
    }

    /// <summary>A connection to a worker that has not been asked anything over IPC.</summary>
    public sealed class Connection(ServiceConfig config) : IWorkerIpcConnection
    {
        public ServiceConfig ServiceConfig => config;
        /// <summary>
        /// Writer and ResponseDictionary throw, so any attempt to talk to the worker through this
        /// connection fails with NotSupportedException instead of waiting.
        /// </summary>
        public WorkerIpcProtocolWriter Writer => throw new NotSupportedException("no IPC in these tests");
        public IWorkerIpcResponseDictionary ResponseDictionary => throw new NotSupportedException("no IPC in these tests");
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>The worker's socket: up (not managing printers, so the app installs in-process) or down.</summary>
    public sealed class ConnectionFactory : IWorkerIpcConnectionFactory
    {
        public bool WorkerUp { get; set; } = true;
        /// <summary>
        /// Counts every attempt, including those that throw while the worker is down; a test can
        /// assert 0 to show no connection was tried.
        /// </summary>
        public int Connects { get; private set; }
        public ServiceConfig? CurrentServiceConfig => null;

        public Task<IWorkerIpcConnection> ConnectAsync(CancellationToken cancellationToken = default)
        {
            Connects++;
            // Up returns a config with ManagePrinters false; down throws
            // IpcServerNotAvailableException wrapping a TimeoutException.
            return WorkerUp
                ? Task.FromResult<IWorkerIpcConnection>(new Connection(new ServiceConfig { ManagePrinters = false }))
                : throw new IpcServerNotAvailableException(new TimeoutException());
        }
    }

    public sealed class EventBus : IEventBus
    {
        public List<IEvent> Events { get; } = [];
        /// <summary>
        /// Locked because events may be published from threads other than the test's.
        /// </summary>
        public void Event<T>(T eventObj) where T : IEvent { lock (Events) Events.Add(eventObj); }
    }

    /// <summary>
    /// Every member does nothing and every task completes at once.
    /// </summary>
    public sealed class Logout : ILogoutService
    {
        public string TitleMessage { get; set; } = "";
        public void LogError(string message) { }
        public void LogSuccess(string message) { }
        public void Reset() { }
        public void Text(string message) { }
        public void Finish() { }
        public Task FinishWithErrorAsync(string message) => Task.CompletedTask;
    }
}

/// <summary>
/// PrinterSyncManager as MauiProgram registers it, with the worker's socket, the operating system's
/// printers and the event bus faked, and the cloud's printer list answered by an in-process HTTP
/// listener on a free port of 5700-5799.
/// </summary>
public sealed class SyncManagerRuleTests : IDisposable
{
    /// <summary>
    /// Temporary app and data folders; the credentials file and the machine folders live under its
    /// Root, and Dispose deletes the whole tree.
    /// </summary>
    private readonly TestFolders _folders = new();
    /// <summary>
    /// Assigned by StartCloud before first use; each port attempt replaces it with a new listener.
    /// </summary>
    private HttpListener _cloud = null!;
    private readonly Uri _cloudUri;
    /// <summary>
    /// Query strings of every request in arrival order, appended by the listener loop under a lock.
    /// </summary>
    private readonly List<string> _queries = [];
    /// <summary>
    /// Written by the test thread and read on the listener loop; volatile so the loop sees a change
    /// made before a sync.
    /// </summary>
    private volatile bool _unauthorized;
    /// <summary>
    /// The body serialized on each request; tests replace it before syncing, and an empty list is
    /// served otherwise.
    /// </summary>
    private PrintersList _printers = new();

    private readonly SyncFakes.ConnectionFactory _worker = new();
    private readonly SyncFakes.SystemPrinters _system = new();
    private readonly SyncFakes.EventBus _bus = new();
    /// <summary>
    /// The one view model the manager gets through DI, so tests read its title and log after each
    /// sync.
    /// </summary>
    private readonly SynchronizationViewModel _page = new(null!);
    private readonly Microsoft.Extensions.DependencyInjection.ServiceProvider _services;

    public SyncManagerRuleTests()
    {
        _cloudUri = StartCloud();
        // Starts the answer loop without awaiting it; the loop ends when Dispose closes the
        // listener.
        _ = AnswerAsync();

        // The manager reads the cloud address when it is built and the token on each request; the
        // listener answers by the test's setting, whatever the token.
        CredentialManager.Init(Path.Join(_folders.Root, "credentials"));
        CredentialManager.SaveCredentials(_cloudUri, new OAuth2Token { AccessToken = "unknown-token", ExpiresAt = DateTimeOffset.MaxValue }, "device");

        var services = new ServiceCollection().AddLogging();
        services.Configure<NotificationsConfigSection>(_ => { });
        services.AddSingleton(new HttpClient());
        services.AddSingleton<IEventBus>(_bus);
        services.AddSingleton<IWorkerIpcConnectionFactory>(_worker);
        services.AddSingleton<ISystemPrinterManager>(_system);
        services.AddSingleton<ILogoutService, SyncFakes.Logout>();
        services.AddSingleton<IAppFolderSupplier>(_folders);
        services.AddSingleton<IDataFolderProvider>(_folders);
        // Machine-wide folders go under Root/machine, so the migrator's persistence folder stays
        // inside the temporary tree.
        services.AddSingleton<IFolderSupplier>(new SyncFakes.Folders(Path.Join(_folders.Root, "machine")));
        services.AddSingleton(_page);
        services.AddSingleton<IIppPrinterCache, IppPrinterCache>();
        services.AddTransient<IPlatformContext, WindowsPlatformContext>();
        // As MauiProgram.cs registers them.
        services.AddSingleton<IPrinterSynchronizationLock, PrintersSynchronizationLock>();
        // Transient, so each resolve builds a new manager; anything that must outlive one manager
        // sits in singletons such as the retry store and scheduler.
        services.AddTransient<IPrinterSyncManager, PrinterSyncManager>();
        services.AddTransient<IPrinterInstallerFactory, PrinterInstallerFactory>();
        services.AddSingleton<IPrinterSyncRetryStore, PrinterSyncRetryStore>();
        services.AddSingleton<IPrinterSyncRetryScheduler, PrinterSyncRetryScheduler>();
        services.AddTransient<ILegacyDataMigrator, LegacyDatabaseMigrator>();
        services.AddSingleton<IPrinterSyncProgressHandler, PrinterSyncProgressHandler>();
        services.AddTransient<IFailedAccessRepo, JsonFailedAccessRepo>();
        services.AddTransient<IPrintDriverRepo, JsonPrintDriverRepo>();
        services.AddTransient<IPrinterRepo, JsonPrinterRepo>();
        services.AddTransient<IFailedAccessInfoDAO, FailedAccessInfoDAO>();
        services.AddTransient<IPrinterIppDataFileRepo, PrinterIppDataFileRepo>();
        _services = services.BuildServiceProvider();
    }

    private Uri StartCloud()
    {
        // Tries 5700 through 5799 in order; if 5700 is taken, Start throws HttpListenerException
        // and 5701 is tried with a fresh listener.
        for (var port = 5700; port < 5800; port++)
        {
            // A listener whose start failed is closed: each port gets a new one.
            _cloud = new HttpListener();
            _cloud.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                _cloud.Start();
                return new Uri($"http://127.0.0.1:{port}/");
            }
            catch (HttpListenerException)
            {
            }
        }
        // Reached only when all 100 ports failed to start.
        throw new InvalidOperationException("no free port in 5700-5799");
    }

    private async Task AnswerAsync()
    {
        // Serves one request at a time, so several requests from one sync are answered in
        // sequence.
        while (_cloud.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _cloud.GetContextAsync();
            }
            catch (Exception)
            {
                // GetContextAsync throws once Close stops the listener; returning here ends the
                // loop quietly.
                return;
            }
            // Only the query part is kept; the retry test reads its last &-separated parameter.
            lock (_queries) _queries.Add(context.Request.Url!.Query);
            if (_unauthorized)
            {
                // No body is written; the status alone marks the unauthorized case.
                context.Response.StatusCode = 401;
            }
            else
            {
                context.Response.ContentType = "application/json";
                // JsonSerializerDefaults.Web writes camelCase property names.
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, _printers, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            // Close sends the response and frees the context; without it the client keeps waiting
            // for the body.
            context.Response.Close();
        }
    }

    private async Task SyncAsync(bool checkScheduledFlag = true, IPrinterSyncManager? manager = null)
    {
        // A null manager resolves a new transient instance; passing one lets a test run several
        // syncs on it.
        manager ??= _services.GetRequiredService<IPrinterSyncManager>();
        manager.EnableSync();
        // WaitAsync turns a hung sync into a TimeoutException after 10 seconds instead of blocking
        // the test run.
        await manager.SynchronizePrintersAsync(checkScheduledFlag, isSilentSync: false).WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task APrinterTheCloudNoLongerListsIsRemovedAtCommit()
    {
        var repo = _services.GetRequiredService<IPrinterRepo>();
        // Printers 1 and 2 count as installed before the sync, while the cloud lists only printer
        // 1.
        await SyncFakes.SeedAsync(repo, 1, 2);
        _printers = new PrintersList { NetworkDevices = [SyncFakes.Listed(1)] };

        await SyncAsync();

        Assert.Equal("Finished", _page.SynchronizationTitle);
        // The worker is up with ManagePrinters false, so the removal of printer 2 goes through
        // ISystemPrinterManager, which records its id.
        Assert.Equal([2], _system.Uninstalled);
        Assert.Equal(new[] { 1 }, await SyncFakes.IdsAsync(repo));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // one manager runs both syncs
    public async Task AFailedSyncStoresARetryThatForcesTheNextSyncUntilOneSucceeds(bool sameManager)
    {
        var store = _services.GetRequiredService<IPrinterSyncRetryStore>();
        // With true, both syncs share one manager; with false, SyncAsync resolves a new one each
        // time, so the retry must be found through the singleton store.
        var manager = sameManager ? _services.GetRequiredService<IPrinterSyncManager>() : null;
        // Every ConnectAsync now throws IpcServerNotAvailableException, making the first sync
        // abort.
        _worker.WorkerUp = false;

        await SyncAsync(manager: manager);

        Assert.Equal("Aborted", _page.SynchronizationTitle);
        Assert.Contains("Worker service is not running", _page.SynchronizationLog);
        // The failed sync left a retry record in the shared store.
        Assert.True(store.Exists);

        _worker.WorkerUp = true;
        // checkScheduledFlag is true again; the query assertion below shows the stored retry
        // sending False for this sync.
        await SyncAsync(checkScheduledFlag: true, manager);

        Assert.Equal("Finished", _page.SynchronizationTitle);
        // One request per sync: the first sent checkScheduled=True, the forced second
        // checkScheduled=False.
        Assert.Equal(["checkScheduled=True", "checkScheduled=False"], _queries.Select(q => q.Split('&').Last()));
        // The successful sync removed the retry record.
        Assert.False(store.Exists);
    }

    [Fact]
    public async Task AnUnauthorizedPrinterListSendsTheUserToReLogin()
    {
        // Every request now gets 401.
        _unauthorized = true;

        await SyncAsync();

        Assert.Single(_bus.Events.OfType<ReloginDialogEvent>());
        Assert.Equal("Aborted", _page.SynchronizationTitle);
        Assert.Contains("Login needed", _page.SynchronizationLog);
        // Zero connects shows the sync stopped at the printer list, before asking the worker for
        // anything.
        Assert.Equal(0, _worker.Connects);
    }

    public void Dispose()
    {
        // Closing the listener ends AnswerAsync; the folder tree is deleted last, after the
        // provider has disposed its services.
        _cloud.Close();
        _services.Dispose();
        Directory.Delete(_folders.Root, recursive: true);
    }
}

/// <summary>The install scopes' own rules, with the worker's elevated operations faked.</summary>
public sealed class SyncInstallScopeRuleTests : IDisposable
{
    private readonly TestFolders _folders = new();
    /// <summary>
    /// Shared by both tests; its view model is built with a null argument, as in
    /// SyncManagerRuleTests.
    /// </summary>
    private readonly PrinterSyncProgressHandler _progress = new(new SynchronizationViewModel(null!));

    [Fact]
    public async Task TheWorkerKeepsOnlyListedPrintersAndTheAppForgetsTheRest()
    {
        var repo = SyncFakes.PrinterRepo(_folders);
        await SyncFakes.SeedAsync(repo, 1, 2);
        var worker = new SyncFakes.Worker();
        var cache = new IppPrinterCache();

        // Built with ManagePrinters true over a bulk session of the repo seeded with printers 1
        // and 2; installs go to the Worker object, and the cache is checked afterwards.
        await using (var scope = new ServicePrinterInstallScope(worker, new SyncFakes.SystemPrinters(), cache,
                         await repo.BeginBulkOperationAsync(), new ServiceConfig { ManagePrinters = true }, _progress, [],
                         SyncFakes.Cloud, NullLogger.Instance))
        {
            Assert.True((await scope.InstallAsync(SyncFakes.Listed(1), InstalledPrinterType.NetworkDevice, default)).IsSuccess);
            await scope.CommitAsync(default);
        }

        // Only printer 1 was installed in this scope, so the commit sends [1] as kept; the worker
        // answers that P2 was removed, and the repo must drop printer 2.
        Assert.Equal([1], worker.Kept);
        // The app's print queue and IPP server learn their printers from the repo and the cache.
        Assert.Equal(new[] { 1 }, await SyncFakes.IdsAsync(repo));
        Assert.NotNull(await cache.GetPrinterAsync(1));
    }

    [Fact]
    public async Task AnInProcessSyncKeepsTheDriversItInstalled()
    {
        var printers = SyncFakes.PrinterRepo(_folders);
        var drivers = SyncFakes.DriverRepo(_folders);
        var printer = SyncFakes.Listed(1);
        // A download URL makes Worker.IsNative false, so the scope handles this driver as one to
        // install.
        printer.Driver!.DownloadUrl = "https://cloud.sync.test/driver.zip";

        await using (var scope = new LocalPrinterInstallScope(new SyncFakes.Worker(), new SyncFakes.SystemPrinters(),
                         new IppPrinterCache(), await drivers.BeginBulkOperationAsync(), await printers.BeginBulkOperationAsync(),
                         new ServiceConfig(), _progress, SyncFakes.Cloud, NullLogger.Instance))
        {
            Assert.True((await scope.InstallAsync(printer, InstalledPrinterType.NetworkDevice, default)).IsSuccess);
            await scope.CommitAsync(default);
        }

        // After commit the driver repo holds exactly the driver installed in this scope.
        Assert.Equal([printer.Driver.Id], (await drivers.ListAllAsync()).Select(d => d.Id));
        Assert.Equal(new[] { 1 }, await SyncFakes.IdsAsync(printers));
    }

    public void Dispose() => Directory.Delete(_folders.Root, recursive: true);
}

/// <summary>The retry budget: the scheduler on its file store in a temporary cache folder.</summary>
public sealed class SyncRetrySchedulerRuleTests : IDisposable
{
    private readonly TestFolders _folders = new();

    [Theory]
    [InlineData(5, true)]
    [InlineData(6, false)]
    public async Task FailuresForceTheNextSyncUpToTheRetryLimit(int failures, bool forced)
    {
        // Store files go under the temporary folders; Exists tells whether the retry file is
        // present.
        var store = new PrinterSyncRetryStore(_folders);
        var scheduler = new PrinterSyncRetryScheduler(new SyncFakes.EventBus(), store, NullLogger<PrinterSyncRetryScheduler>.Instance);

        // Each failed sync is reported as UpdateAsync(shouldRetry: true); five calls stay within
        // the limit, six exceed it.
        for (var i = 0; i < failures; i++)
            await scheduler.UpdateAsync(shouldRetry: true);
        // Cancels the retry the scheduler queued before the assertions read the stored state.
        scheduler.CancelPendingRetry();

        // After 5 failures the next sync is forced and the store file remains; after 6 it is not
        // forced and the file is gone.
        Assert.Equal(forced, await scheduler.ShouldForceSyncAsync());
        Assert.Equal(forced, store.Exists);
    }

    public void Dispose() => Directory.Delete(_folders.Root, recursive: true);
}

/// <summary>
/// The legacy OptimiCaptureClient.db3, made with sqlite-net-pcl in the persistence folder that the
/// migrator's IFolderSupplier gives, here a temporary one instead of /etc/ZenmeBex.
/// </summary>
public sealed class SyncLegacyMigrationRuleTests : IDisposable
{
    private readonly TestFolders _folders = new();
    private readonly SyncFakes.Folders _machine;
    private readonly string _database;
    private readonly Guid _driverId = Guid.NewGuid();

    public SyncLegacyMigrationRuleTests()
    {
        _machine = new SyncFakes.Folders(Path.Join(_folders.Root, "machine"));
        // PersistencePath creates machine/Persistence on read, so the database can be opened there
        // at once.
        _database = Path.Join(_machine.PersistencePath, "OptimiCaptureClient.db3");
        // Disposed at the end of the constructor, so the file is closed before the migrator opens
        // or deletes it.
        using var db = new SQLiteConnection(_database);
        db.CreateTable<LegacyPrinterDriver>();
        db.Insert(new LegacyPrinterDriver { Id = _driverId.ToString(), Name = "drv", DisplayName = "Driver" });
        // Created with raw SQL rather than mapped types; index is bracketed because it is an SQL
        // keyword.
        db.Execute("create table PersistentPrinterPort ([index] integer primary key, Name text)");
        db.Execute("insert into PersistentPrinterPort values (1, 'IP_10.1.1.1')");
        db.Execute("""
            create table PersistentPrinter (id integer, name text, scope integer, manufacturer integer, address text,
                directory text, setAsDefault integer, DriverId integer, PortId integer, isConfigured integer)
            """);
        // Row 11: Public scope, PortId 1, DriverId 1; expected to become a VirtualSpooler whose
        // cloud name drops the name's suffix while the OS name keeps it, with port IP_10.1.1.1.
        db.Execute("insert into PersistentPrinter values (11, 'Hall-zenmebex', ?, 0, 'hall.test', null, 1, 1, 1, 1)", (int)Scope.Public);
        // Row 12: Remote scope and no port; expected to become a NetworkDevice with the same name
        // in both places and a null port.
        db.Execute("insert into PersistentPrinter values (12, 'Desk', ?, 0, 'desk.test', null, 0, 1, null, 0)", (int)Scope.Remote);
    }

    private LegacyDatabaseMigrator Migrator() => new(NullLogger<LegacyDatabaseMigrator>.Instance, _machine,
        SyncFakes.DriverRepo(_folders), SyncFakes.PrinterRepo(_folders));

    [Fact]
    public async Task TheLegacyDatabaseIsMigratedOnceOntoTheInstalledPrinterTypes()
    {
        // The run must delete the database, as the next assertion checks.
        await Migrator().ExecuteMigrationAsync();

        Assert.False(File.Exists(_database));
        Assert.Equal([_driverId], (await SyncFakes.DriverRepo(_folders).ListAllAsync()).Select(d => d.Id));
        var printers = (await SyncFakes.PrinterRepo(_folders).ListAllAsync()).OrderBy(p => p.ServerInfo.Id).ToList();
        // Public maps to VirtualSpooler and Remote to NetworkDevice; row 11's PortId 1 matches the
        // PersistentPrinterPort row with index 1.
        Assert.Equal(
            [(11, "Hall", "Hall-zenmebex", InstalledPrinterType.VirtualSpooler, "IP_10.1.1.1"), (12, "Desk", "Desk", InstalledPrinterType.NetworkDevice, null)],
            printers.Select(p => (p.ServerInfo.Id, p.ServerInfo.Name, p.LocalInfo.NameInOs, p.LocalInfo.Type, p.LocalInfo.PortName)));
        // Both rows have DriverId 1 and there is one driver row, so each printer must end up with
        // that driver's Guid.
        Assert.All(printers, p => Assert.Equal(_driverId, p.LocalInfo.DriverId));

        // Exactly one printers.json must exist anywhere under the data folder.
        var printersFile = Directory.GetFiles(_folders.DataDirectory, "printers.json", SearchOption.AllDirectories).Single();
        var before = await File.ReadAllTextAsync(printersFile);
        // A second run must leave the file unchanged, since the database it would read is gone.
        await Migrator().ExecuteMigrationAsync();
        Assert.Equal(before, await File.ReadAllTextAsync(printersFile));
    }

    [Fact]
    public async Task ADatabaseAlreadyMigratedWhoseDeletionFailedIsOnlyDeleted()
    {
        // A lock file next to the database marks a migration that completed but could not delete
        // the database.
        File.Create(_database + ".lock").Dispose();

        await Migrator().ExecuteMigrationAsync();

        Assert.False(File.Exists(_database));
        Assert.False(File.Exists(_database + ".lock"));
        // Nothing is imported from the database in this case; the repo stays empty.
        Assert.Empty(await SyncFakes.PrinterRepo(_folders).ListAllAsync());
    }

    public void Dispose() => Directory.Delete(_folders.Root, recursive: true);
}
