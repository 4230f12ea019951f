/*
 * Starts the worker service and a cloud server as child processes for the worker test collection,
 * then checks the worker through its IPC socket: the config sent on connect, sync install and
 * commit, uninstall, and the answers to requests it cannot serve. WorkerFixture deletes any old
 * socket, launches both processes, collects the worker's stdout and stderr into Output, and waits
 * until the socket exists and the IPP port accepts a connection. Each test opens its own
 * connection with CreateClient, and queue changes are checked with lpstat. DisposeAsync kills both
 * process trees.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZalnoBex.Ipc;
using ZenmeBex.Ipc.Client;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Exceptions;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipc.ResponseHandling;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Supplier;
using ZenmeBex.Services.Impl;

namespace ZenmeBex.Tests;

/// <summary>The worker service started as its README says, on a terminal-server setting.</summary>
public sealed class WorkerFixture : IAsyncLifetime
{
    /// <summary>
    /// Appended by the process's output events on other threads; Output reads it under the same
    /// lock.
    /// </summary>
    private readonly StringBuilder _output = new();
    private Process? _process;
    private Process? _cloud;

    public const string CloudUrl = "http://127.0.0.1:5599";

    /// <summary>
    /// Created once per fixture and passed to the worker through an environment variable.
    /// </summary>
    public string DriverStore { get; } = Directory.CreateTempSubdirectory("driver-store-").FullName;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public async Task InitializeAsync()
    {
        var socket = WorkerIpcConfiguration.GetSocketPath(new BaseFolderSupplier());
        // A socket file left by an earlier run would end the wait loop below at once.
        if (File.Exists(socket))
            File.Delete(socket);
        // Keys with __ address configuration sections, so General__IsTerminalServer sets
        // General:IsTerminalServer; PATH puts the stubs/DriverStore folder first, so its commands
        // are found before the system's.
        var startInfo = new ProcessStartInfo("dotnet", ["ZenmeBex.WorkerService.dll"])
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["General__IsTerminalServer"] = "true",
                ["General__ManagePrinters"] = "false",
                ["PrintServer__LpdPort"] = "5517",
                ["PrintServer__IppPort"] = "8633",
                ["ZENMEBEX_DRIVER_STORE"] = DriverStore,
                ["PATH"] = Path.GetFullPath(Path.Join(AppContext.BaseDirectory, "../../../../../stubs/DriverStore")) + ":" + Environment.GetEnvironmentVariable("PATH"),
            },
        };
        // Serves driver packages at CloudUrl; its output is redirected but not read.
        _cloud = Process.Start(new ProcessStartInfo("dotnet", ["CloudServer.dll", "--urls", CloudUrl])
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true,
        })!;
        _process = Process.Start(startInfo)!;
        // Handlers are attached before BeginOutputReadLine so no line is missed; the null Data at
        // end of stream appends an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Waits up to 300 x 100 ms, about 30 seconds, for the socket file.
        for (var i = 0; i < 300 && !File.Exists(socket); i++)
            await Task.Delay(100);
        // On failure the message carries the worker's output so far.
        Assert.True(File.Exists(socket), Output);
        // The worker takes requests once its print server listens, as CUPS asks at once for a driverless queue's model.
        using var ipp = new System.Net.Sockets.TcpClient();
        // Returns only once port 8633 accepts a TCP connection; a refused connection throws and
        // fails the fixture.
        await ipp.ConnectAsync("127.0.0.1", 8633);
    }

    public Task DisposeAsync()
    {
        // Kills the child processes too and waits for exit, so the socket and ports are free
        // afterwards.
        _process?.Kill(entireProcessTree: true);
        _process?.WaitForExit();
        _cloud?.Kill(entireProcessTree: true);
        _cloud?.WaitForExit();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A client factory for the real socket; each call builds a fresh response dictionary and
    /// read-loop handler, with the given RecordingPrintQueue passed to the handler.
    /// </summary>
    internal static WorkerIpcConnectionFactory CreateClient(RecordingPrintQueue queue) => new(
        NullLogger<WorkerIpcConnectionFactory>.Instance, new WorkerIpcClient(new BaseFolderSupplier()),
        new WorkerIpcProtocolFactory(), new WorkerIpcResponseDictionary(),
        new WorkerIpcReadLoopHandler(NullLogger<WorkerIpcReadLoopHandler>.Instance, queue, new TestFolders()));
}

/// <summary>
/// Binds the fixture to the collection name worker, so one worker process serves every class marked
/// with that collection.
/// </summary>
[CollectionDefinition("worker")]
public class WorkerCollection : ICollectionFixture<WorkerFixture>
{
}

[Collection("worker")]
public class WorkerServiceTests(WorkerFixture worker)
{
    private static string Lpstat()
    {
        // lpstat -p prints one line per queue; stdout is read to the end before WaitForExit so a
        // full pipe cannot stall the process.
        using var process = Process.Start(new ProcessStartInfo("lpstat", ["-p"]) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public async Task AppReceivesTheServiceConfigOnConnect()
    {
        var factory = WorkerFixture.CreateClient(new RecordingPrintQueue());
        await using var connection = await factory.ConnectAsync();

        Assert.True(connection.ServiceConfig.IsTerminalServer);
        Assert.True(connection.ServiceConfig.ManagePrinters);
        // Only the service may put a socket in its folder.
        var folder = WorkerIpcConfiguration.GetSocketDirectory(new BaseFolderSupplier());
        // The socket folder must have neither group nor other write permission.
        Assert.Equal(UnixFileMode.None, File.GetUnixFileMode(folder) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite));
    }

    [Fact]
    public async Task SyncInstallsRecordsAndRemovesTheOrphanQueue()
    {
        var factory = WorkerFixture.CreateClient(new RecordingPrintQueue());
        await using var connection = await factory.ConnectAsync();
        var operations = new WorkerIpcPrinterOperations(connection);
        var spooler = new PrintSpooler { Id = 4731, Name = "Worker desk", Driver = new Driver { Id = Guid.NewGuid(), Name = "d" } };

        // Opens a sync; the install and commit below belong to it.
        Assert.True((await operations.BeginSyncAsync(default)).Success);
        var installed = await operations.InstallPrinterAsync(new PrintInstallRequest
        {
            CloudHostname = "cloud.test", PrinterType = InstalledPrinterType.VirtualSpooler, Spooler = spooler,
        }, default);
        Assert.True(installed.IsSuccess(out var localInfo), installed.ErrorMessage);
        // lpstat lines read printer NAME followed by more text; the trailing space stops a longer
        // name from matching.
        Assert.Contains($"printer {localInfo.NameInOs} ", Lpstat());

        // An empty kept list keeps nothing, so the queue just installed is an orphan to remove.
        var ack = await operations.CommitSyncAsync([], default);

        Assert.True(ack.Success, ack.ErrorMessage);
        // The ack names removed printers by their cloud name, not their OS name.
        Assert.Equal(["Worker desk"], ack.RemovedPrinters);
        Assert.DoesNotContain(localInfo.NameInOs, Lpstat());
    }

    [Fact]
    public async Task RemovePrinterUninstallsItsQueue()
    {
        var factory = WorkerFixture.CreateClient(new RecordingPrintQueue());
        await using var connection = await factory.ConnectAsync();
        var operations = new WorkerIpcPrinterOperations(connection);
        var spooler = new PrintSpooler { Id = 4732, Name = "Annex", Driver = new Driver { Id = Guid.NewGuid(), Name = "d" } };
        var installed = await operations.InstallPrinterAsync(new PrintInstallRequest
        {
            CloudHostname = "cloud.test", PrinterType = InstalledPrinterType.NetworkDevice, Spooler = spooler,
        }, default);
        Assert.True(installed.IsSuccess(out var localInfo), installed.ErrorMessage);

        var removed = await operations.UninstallPrinterAsync(new InstalledPrinter("cloud.test", new InstalledPrinterServerInfo(spooler), localInfo), default);

        Assert.True(removed.IsSuccess, removed.ErrorMessage);
        Assert.DoesNotContain(localInfo.NameInOs, Lpstat());
    }

    [Fact]
    public async Task RequestThatFailsOnACorruptDataFileIsAnsweredWithTheFailure()
    {
        // The worker's driver data file joined onto the test output folder; its previous text is
        // kept so the finally block can restore it.
        var drivers = Path.Join(AppContext.BaseDirectory, "C:/ProgramData/ZenmeBex/ZalnoBex/persistence/printers/drivers.json");
        var kept = File.Exists(drivers) ? File.ReadAllText(drivers) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(drivers)!);
        // Invalid JSON that the worker meets while handling the sync request.
        File.WriteAllText(drivers, "[{ not json");
        try
        {
            await using var connection = await WorkerFixture.CreateClient(new RecordingPrintQueue()).ConnectAsync();

            var sync = new WorkerIpcPrinterOperations(connection).BeginSyncAsync(default);

            // The failure must reach the client as UnsupportedMessageTypeException within 10
            // seconds instead of leaving the request unanswered.
            await Assert.ThrowsAsync<UnsupportedMessageTypeException>(() => sync.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Deletes the file if the test created it, otherwise puts back the old contents.
            if (kept is null)
                File.Delete(drivers);
            else
                File.WriteAllText(drivers, kept);
        }
    }

    [Fact]
    public async Task RequestTheWorkerDoesNotHandleFailsInsteadOfHanging()
    {
        var factory = WorkerFixture.CreateClient(new RecordingPrintQueue());
        await using var connection = await factory.ConnectAsync();

        // A PrinterSyncRequest body sent under IpcMessageType.Config, a pairing the worker does
        // not handle.
        var request = connection.FetchJsonAsync(IpcMessageType.Config, new PrinterSyncRequest(),
            WorkerIpcJsonContext.Default.PrinterSyncRequest, WorkerIpcJsonContext.Default.PrinterSyncAck, default);

        await Assert.ThrowsAsync<UnsupportedMessageTypeException>(() => request.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
