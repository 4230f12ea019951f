/*
 * Exercises the printer manager against the machine's CUPS queues, the JSON printer and driver
 * repositories on disk, and the retrying downloader against a local HTTP listener. The queue test
 * checks each manager step through lpstat output rather than through the manager's own results.
 * The repository test writes through one set of repository instances and reads back through new
 * instances over the same folders. The download test serves one file across two requests and
 * records the Range header of each.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ZenmeBex.DataAccess.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Impl;
using ZenmeBex.Service.Supplier;

namespace ZenmeBex.Tests;

public class CoreLibraryTests
{
    private static SystemPrinterManager CreateManager(TestFolders folders) => new(
        NullLogger<SystemPrinterManager>.Instance,
        Options.Create(new PrintServerOptions { BindAddress = "127.0.0.1", LpdPort = 5515, IppPort = 8631 }),
        new DownloaderWithRetry(new HttpClient(), new BaseFolderSupplier(), NullLogger<DownloaderWithRetry>.Instance),
        new BaseFolderSupplier(), folders, new PpdDefaultsProvider(NullLogger<PpdDefaultsProvider>.Instance, null!));

    /// <summary>
    /// Runs lpstat with -p (queues), -d (system default) and -v (device URIs) and returns all of
    /// stdout; the output is read to the end before WaitForExit so a full pipe cannot stall the
    /// child process.
    /// </summary>
    private static string Lpstat()
    {
        using var process = Process.Start(new ProcessStartInfo("lpstat", ["-p", "-d", "-v"]) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public async Task InstallsSetsDefaultUpdatesAndRemovesACupsQueue()
    {
        var manager = CreateManager(new TestFolders());
        // Checked first so the test stops before creating any queue when the manager reports it
        // lacks the rights it needs.
        Assert.True(manager.ValidateAccessRights().IsSuccess);
        var spooler = new PrintSpooler { Id = 4711, Name = "Office", Driver = new Driver { Id = Guid.NewGuid(), Name = "d" } };

        var installed = await manager.InstallPrinterAsync(spooler, InstalledPrinterType.VirtualSpooler);
        Assert.True(installed.IsSuccess, installed.ErrorMessage);
        var name = installed.Printer!.NameInOs;
        // The OS name is built from the install type and the spooler id, not the display name:
        // VirtualSpooler with id 4711 gives the _VS-4711 suffix.
        Assert.Equal("zenmebex-cloud-client_VS-4711", name);
        // lpstat -v prints "name: uri", so this confirms the queue targets the local LPD port with
        // the spooler id as the LPD queue name.
        Assert.Contains($"{name}: lpd://127.0.0.1:5515/4711", Lpstat());

        await manager.SetAsDefaultPrinterAsync(name);
        Assert.Contains($"system default destination: {name}", Lpstat());

        var printer = new InstalledPrinter(spooler, installed.Printer);
        // The spooler is renamed before the update, yet the OS name stays the same, so exactly one
        // "printer <name> " line must remain; the trailing space keeps longer names sharing the
        // prefix from matching.
        spooler.Name = "Office 2";
        Assert.True((await manager.UpdatePrinterAsync(printer, spooler)).IsSuccess);
        Assert.Single(Lpstat().Split('\n'), l => l.StartsWith($"printer {name} "));

        Assert.True((await manager.UninstallPrinterAsync(printer)).IsSuccess);
        // Absence of the name across all three lpstat sections covers the queue line, the device
        // line and the default-destination line.
        Assert.DoesNotContain(name, Lpstat());
    }

    [Fact]
    public async Task DriverWithoutItsPpdIsNotFound()
    {
        var manager = CreateManager(new TestFolders());
        // The driver names a PPD file that is not present, so installation cannot find a driver.
        var spooler = new PrintSpooler { Id = 4712, Name = "Lab", Driver = new Driver { Id = Guid.NewGuid(), InfFileName = "absent.ppd" } };

        var result = await manager.InstallPrinterAsync(spooler, InstalledPrinterType.NetworkDevice);

        // Installation reports failure through the result rather than throwing, with a message
        // starting "Driver not found".
        Assert.False(result.IsSuccess);
        Assert.StartsWith("Driver not found", result.ErrorMessage);
    }

    [Fact]
    public async Task JsonReposKeepPrintersAndDriversAcrossInstances()
    {
        var folders = new TestFolders();
        var spooler = new PrintSpooler { Id = 7, Name = "P", Driver = new Driver { Id = Guid.NewGuid(), Name = "d", DisplayName = "D" } };
        // One local info object is shared by both saved printers; only their spooler ids and names
        // differ.
        var local = new InstalledPrinterLocalInfo(spooler.Driver.Id, "d", null, "p7", InstalledPrinterType.VirtualSpooler);

        // Saves are made inside a bulk session and closed by FinishSessionAsync before any new
        // instance reads the same folders.
        var printers = await new JsonPrinterRepo(folders, NullLoggerFactory.Instance, NullLogger<JsonPrinterRepo>.Instance).BeginBulkOperationAsync();
        printers.SavePrinter(new InstalledPrinter(spooler, local));
        printers.SavePrinter(new InstalledPrinter(new PrintSpooler { Id = 8, Name = "Q" }, local));
        await printers.FinishSessionAsync();
        var drivers = await new JsonPrintDriverRepo(folders, NullLoggerFactory.Instance, NullLogger<JsonPrintDriverRepo>.Instance).BeginBulkOperationAsync();
        drivers.SaveDriver(new InstalledDriver(spooler.Driver));
        await drivers.FinishSessionAsync();

        var printerRepo = new JsonPrinterRepo(folders, NullLoggerFactory.Instance, NullLogger<JsonPrinterRepo>.Instance);
        // Order() is applied because the repository is not relied on to return ids in any
        // particular order.
        Assert.Equal([7, 8], (await printerRepo.BeginBulkOperationAsync()).GetInstalledPrinterIds().Order());
        Assert.Equal("P", (await printerRepo.GetAsync(7))!.ServerInfo.Name);
        var driverSession = await new JsonPrintDriverRepo(folders, NullLoggerFactory.Instance, NullLogger<JsonPrintDriverRepo>.Instance).BeginBulkOperationAsync();
        Assert.True(driverSession.IsDriverInstalled(spooler.Driver.Id));
    }

    [Fact]
    public async Task DownloadResumesWhereABrokenTransferStopped()
    {
        // Ten bytes, so the broken first response delivers 5 and the resumed request has to ask
        // for bytes=5-.
        var content = "0123456789"u8.ToArray();
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:5598/");
        listener.Start();
        var ranges = new List<string?>();
        // The server loop answers exactly two requests and records each request's Range header, or
        // null when absent.
        var server = Task.Run(async () =>
        {
            for (var request = 0; request < 2; request++)
            {
                var context = await listener.GetContextAsync();
                ranges.Add(context.Request.Headers["Range"]);
                if (request == 0)
                {
                    // The first transfer breaks off after half of the file.
                    context.Response.ContentLength64 = content.Length;
                    await context.Response.OutputStream.WriteAsync(content.AsMemory(0, 5));
                    await context.Response.OutputStream.FlushAsync();
                    // Abort resets the connection after 5 of the 10 promised bytes, so the client
                    // sees a truncated body rather than a clean end.
                    context.Response.Abort();
                }
                else
                {
                    // 206 Partial Content answers the range request with the remaining bytes 5 to
                    // 9.
                    context.Response.StatusCode = 206;
                    await context.Response.OutputStream.WriteAsync(content.AsMemory(5));
                    context.Response.Close();
                }
            }
        });
        var downloader = new DownloaderWithRetry(new HttpClient(), new BaseFolderSupplier(), NullLogger<DownloaderWithRetry>.Instance);

        // A unique target name per run keeps files from earlier runs from being picked up as a
        // partial download.
        var result = await downloader.DownloadFileAsync(new Uri("http://127.0.0.1:5598/driver.zip"), $"resume-{Guid.NewGuid():N}.zip");

        // Awaiting the server task surfaces any exception it threw and ensures both requests were
        // served before the checks.
        await server;
        Assert.Equal(content, await File.ReadAllBytesAsync(result.Path));
        // The first request carries no Range header; the second starts at offset 5, the number of
        // bytes that arrived before the abort.
        Assert.Equal([null, "bytes=5-"], ranges);
    }
}
