/*
 * Tests that reach the running worker process from WorkerFixture over real IPC connections, plus
 * document analyzer tests that need no worker. The worker tests upload a driver whose DownloadUrl
 * points at the fixture's cloud process, check that an inf path leaving the package is refused,
 * check that document analysis through the worker answers not authorized, and follow a print job
 * on a terminal-server queue into the worker's log. DocumentAnalyzerTests builds small PDFs with
 * PrintServerTests.WritePdf and checks the page counts by size and colour.
 */
using System.Diagnostics;
using ZalnoBex.Helpers.Accounting;
using ZalnoBex.Ipc;
using ZenmeBex.Helper.Accounting;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Services.Impl;
using ServiceDocumentAnalyzerRequest = ZenmeBex.Ipc.Models.ServiceDocumentAnalyzerRequest;

namespace ZenmeBex.Tests;

/// <summary>
/// Shares the one WorkerFixture process with WorkerServiceTests; tests in one collection run one
/// after another.
/// </summary>
[Collection("worker")]
public class WorkerJobTests(WorkerFixture worker)
{
    /// <summary>
    /// Fixed so the InstalledDriverIds check after the upload can look for this exact id.
    /// </summary>
    private static readonly Guid CloudDriverId = Guid.Parse("6f1c2a3e-8d4b-4b7e-9a51-2c0d5e7f9a10");

    /// <summary>
    /// DownloadUrl points at the package endpoint of the cloud process the fixture starts on
    /// CloudUrl.
    /// </summary>
    private static Driver CloudDriver(string infFileName) => new()
    {
        Id = CloudDriverId, Name = "zb-generic-pcl", DisplayName = "ZenmeBex Generic PCL", InfFileName = infFileName,
        DownloadUrl = $"{WorkerFixture.CloudUrl}/api/drivers/{CloudDriverId}/package",
    };

    [Fact]
    public async Task UploadedDriverLandsInTheDriverStoreAndTheNextSyncListsIt()
    {
        await using var connection = await WorkerFixture.CreateClient(new RecordingPrintQueue()).ConnectAsync();
        var operations = new WorkerIpcPrinterOperations(connection);

        var response = await operations.InstallDriverAsync(CloudDriver("zbgeneric.inf"), default);

        Assert.False(response.HasErrorMessage(out var error), error + worker.Output);
        // The fixture hands DriverStore to the worker through an environment variable; the
        // unpacked package must hold zbgeneric.gpd under a folder named zbgeneric.inf.
        Assert.True(File.Exists(Path.Join(worker.DriverStore, "zbgeneric.inf", "zbgeneric.gpd")));
        // BeginSyncAsync reports the installed drivers; the uploaded id must be among them.
        Assert.Contains(CloudDriverId, (await operations.BeginSyncAsync(default)).InstalledDriverIds);
    }

    [Fact]
    public async Task DriverWhoseInfLeavesThePackageIsRefused()
    {
        await using var connection = await WorkerFixture.CreateClient(new RecordingPrintQueue()).ConnectAsync();

        // An inf name starting with ../ points outside the package folder and must be rejected.
        var response = await new WorkerIpcPrinterOperations(connection).InstallDriverAsync(CloudDriver("../zbgeneric.inf"), default);

        Assert.True(response.HasErrorMessage(out var error));
        Assert.Contains("is not located inside the driver package", error);
    }

    [Fact]
    public async Task DocumentAnalysisThroughTheWorkerIsNotAuthorizedWithoutALicence()
    {
        await using var connection = await WorkerFixture.CreateClient(new RecordingPrintQueue()).ConnectAsync();
        var file = PrintServerTests.WritePdf(new TestFolders().Root);

        // A raw request over the connection, without the WorkerIpcPrinterOperations wrapper.
        var response = await connection.FetchJsonAsync(IpcMessageType.ServiceDocumentAnalyzerRequest,
            new ServiceDocumentAnalyzerRequest(file, DocumentAnalyzerOptions.Default),
            WorkerIpcJsonContext.Default.ServiceDocumentAnalyzerRequest,
            WorkerIpcJsonContext.Default.ServiceDocumentAnalyzerResponse, default);

        Assert.True(response.IsNotAuthorized);
    }

    [Fact]
    public async Task TerminalServerJobReachesTheHandOffForTheConnectedUser()
    {
        await using var connection = await WorkerFixture.CreateClient(new RecordingPrintQueue()).ConnectAsync();
        var operations = new WorkerIpcPrinterOperations(connection);
        // Id 4733 differs from 4731 and 4732 used in WorkerServiceTests, so each test has its own
        // queue on the shared worker.
        var spooler = new PrintSpooler { Id = 4733, Name = "Session printer", Driver = new Driver { Id = Guid.NewGuid(), Name = "d" } };
        var installed = await operations.InstallPrinterAsync(new PrintInstallRequest
        {
            CloudHostname = "cloud.test", PrinterType = InstalledPrinterType.VirtualSpooler, Spooler = spooler,
        }, default);
        Assert.True(installed.IsSuccess(out var localInfo), installed.ErrorMessage);
        // The worker's job folder joined onto the test output folder; its files before printing
        // are noted so new ones can be spotted.
        var jobs = Path.Join(AppContext.BaseDirectory, "C:/ProgramData/ZenmeBex/ZalnoBex/transient/lpd-jobs");
        var before = Directory.GetFiles(jobs);
        try
        {
            // Prints through the installed queue by its OS name with the title Session report, the
            // title the awaited log line names.
            PrintServerTests.Lp(localInfo.NameInOs, PrintServerTests.WritePdf(new TestFolders().Root), "Session report");

            var watch = Stopwatch.StartNew();
            // Polls the worker's combined output every 200 ms for up to 60 seconds for the
            // hand-off message.
            while (!worker.Output.Contains("Job Session report not handed to root") && watch.Elapsed < TimeSpan.FromSeconds(60))
                await Task.Delay(200);
            Assert.Contains("Job Session report not handed to root", worker.Output);
            // No job file added since the start may remain in the folder.
            Assert.Empty(Directory.GetFiles(jobs).Except(before));
        }
        finally
        {
            // Removes the queue even when an assertion failed, so later tests on the shared worker
            // do not see it.
            await operations.UninstallPrinterAsync(new InstalledPrinter("cloud.test", new InstalledPrinterServerInfo(spooler), localInfo), default);
        }
    }
}

public class DocumentAnalyzerTests
{
    [Fact]
    public async Task CountsSheetsLargePagesAndColourForDuplexCopies()
    {
        // Four pages: A4 gray text, A4 with a red rg fill, a 792x1224 page with a 0.5 g gray fill,
        // and A4 gray text.
        var file = PrintServerTests.WritePdf(new TestFolders().Root,
            (595, 842, "BT /F1 12 Tf 72 720 Td (Gray) Tj ET"),
            (595, 842, "1 0 0 rg 72 72 200 200 re f"),
            (792, 1224, "0.5 g 72 72 200 200 re f"),
            (595, 842, "BT /F1 12 Tf 72 720 Td (Last) Tj ET"));

        var result = await new GdPictureDocumentAnalyzer().AnalyzeDocumentAsync(file, new DocumentAnalyzerOptions(2, false, true));

        // Colour counts are pages times 2: the red page gives NormalColorCount 2, the two text
        // pages NormalGrayscaleCount 4, and the gray large page LargeGrayscaleCount 2.
        Assert.Equal(4, result.NormalSheetCount);
        Assert.Equal(2, result.NormalColorCount);
        Assert.Equal(4, result.NormalGrayscaleCount);
        Assert.Equal(2, result.LargeSheetCount);
        Assert.Equal(0, result.LargeColorCount);
        Assert.Equal(2, result.LargeGrayscaleCount);
    }

    [Fact]
    public async Task ForcedGrayscaleCountsNoColourPages()
    {
        // A single A4 page with a blue rg fill; with these options it must count as grayscale
        // only.
        var file = PrintServerTests.WritePdf(new TestFolders().Root, (595, 842, "0 0 1 rg 72 72 200 200 re f"));

        var result = await new GdPictureDocumentAnalyzer().AnalyzeDocumentAsync(file, new DocumentAnalyzerOptions(1, true, false));

        Assert.Equal(0, result.NormalColorCount);
        Assert.Equal(1, result.NormalGrayscaleCount);
    }
}
