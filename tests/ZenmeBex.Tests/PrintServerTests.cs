/*
 * Runs end-to-end checks on the LPD and IPP print servers. Each one must turn a job printed
 * through the system's lp command into exactly one FileUploadInfo handed to the print queue. It
 * also runs unit checks on which LPD jobs are dropped and on how a data file's page description
 * language is recognised. Each server test starts a server with the shared Options and installs a
 * printer for a PrintSpooler through SystemPrinterManager. It then prints a generated PDF with Lp
 * and waits on RecordingPrintQueue.Jobs for the job. Its finally block uninstalls the printer
 * before stopping the server.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ZenmeBex.Ipp;
using ZenmeBex.Model.Persistent;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;
using ZenmeBex.Print;
using ZenmeBex.Print.Ipp.Protocol;
using ZenmeBex.Print.Ipp.Server;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Impl;
using ZenmeBex.Service.Supplier;

namespace ZenmeBex.Tests;

/// <summary>Takes the jobs that the print server hands on.</summary>
internal sealed class RecordingPrintQueue : IPrintQueueManager
{
    /// <summary>
    /// An unbounded blocking collection, so the server's thread can Add without waiting while the
    /// test thread blocks in TryTake with a timeout.
    /// </summary>
    public BlockingCollection<FileUploadInfo> Jobs { get; } = new();

    public ValueTask EnqueueItemAsync(FileUploadInfo fileInfo)
    {
        Jobs.Add(fileInfo);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Deletions and unavailable-page requests are accepted and ignored, so only enqueued jobs are
    /// recorded.
    /// </summary>
    public ValueTask DeleteItemAsync(uint id) => ValueTask.CompletedTask;

    public void OpenUnavailablePage(uint id)
    {
    }
}

public class PrintServerTests
{
    /// <summary>
    /// Both servers bind to loopback at these fixed ports, and CreateManager hands the same options
    /// to SystemPrinterManager.
    /// </summary>
    private static readonly IOptions<PrintServerOptions> Options =
        Microsoft.Extensions.Options.Options.Create(new PrintServerOptions { BindAddress = "127.0.0.1", LpdPort = 5516, IppPort = 8632 });

    /// <summary>A PDF with one page per (width, height, content stream) in points, Helvetica as /F1.</summary>
    internal static string WritePdf(string directory, params (int Width, int Height, string Content)[] pages)
    {
        // With no pages given, one A4 page (595 x 842 points) that draws "Hello" is used.
        if (pages.Length == 0)
            pages = [(595, 842, "BT /F1 24 Tf 72 720 Td (Hello) Tj ET")];
        // Objects are numbered from 1 by position: catalog 1, page tree 2, font 3, then page i has
        // its page object at 4+2i and its content at 5+2i; with two pages Kids reads "4 0 R 6 0
        // R".
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        for (var i = 0; i < pages.Length; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pages[i].Width} {pages[i].Height}] /Contents {5 + 2 * i} 0 R /Resources << /Font << /F1 3 0 R >> >> >>");
            // /Length is the character count, which matches the bytes written only while the
            // content stays in the ASCII range.
            objects.Add($"<< /Length {pages[i].Content.Length} >>\nstream\n{pages[i].Content}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the object is appended, so it is where "n 0 obj" starts;
            // it equals the byte offset because everything written is single-byte text.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = pdf.Length;
        // The table opens with the free entry for object 0, so it has objects.Count + 1 entries,
        // each exactly 20 bytes with a ten-digit zero-padded offset.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        // startxref gives the offset where the "xref" keyword begins.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        // A random name keeps repeated calls in the same folder from overwriting each other.
        var path = Path.Join(directory, $"report-{Guid.NewGuid():N}.pdf");
        File.WriteAllText(path, pdf.ToString());
        return path;
    }

    internal static void Lp(string queue, string file, string title)
    {
        // -d names the queue and -t the job title; lp returns once the job is submitted, so the
        // server may receive it later.
        using var process = Process.Start("lp", ["-d", queue, "-t", title, file])!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>
    /// The cache passed in is the same instance the IPP test gives its IppService.
    /// </summary>
    private static SystemPrinterManager CreateManager(TestFolders folders, IIppPrinterCache cache) => new(
        NullLogger<SystemPrinterManager>.Instance, Options,
        new DownloaderWithRetry(new HttpClient(), new BaseFolderSupplier(), NullLogger<DownloaderWithRetry>.Instance),
        new BaseFolderSupplier(), folders, new PpdDefaultsProvider(NullLogger<PpdDefaultsProvider>.Instance, cache));

    [Fact]
    public async Task LpdServerHandsAPrintedPdfToThePrintQueue()
    {
        var folders = new TestFolders();
        var queue = new RecordingPrintQueue();
        var lpd = new LpdService(NullLoggerFactory.Instance, folders, Options, NullLogger<LpdService>.Instance,
            new LpdHandler(NullLogger<LpdHandler>.Instance, queue));
        lpd.Start();
        var manager = CreateManager(folders, new IppPrinterCache());
        // 4721 is the value the received job must carry as its PrinterId.
        var spooler = new PrintSpooler { Id = 4721, Name = "Front desk", Driver = new Driver { Id = Guid.NewGuid() } };
        var installed = await manager.InstallPrinterAsync(spooler, InstalledPrinterType.VirtualSpooler);
        try
        {
            Lp(installed.Printer!.NameInOs, WritePdf(folders.Root), "Quarterly report");

            // Waits up to 60 seconds for the server to hand the job on.
            Assert.True(queue.Jobs.TryTake(out var job, TimeSpan.FromSeconds(60)), "no job arrived");
            Assert.Equal(4721, job.PrinterId);
            Assert.Equal("Quarterly report", job.DisplayName);
            // lp reports the user who ran it, so this expects the test to run as root.
            Assert.Equal("root", job.JobOwner);
            Assert.EndsWith(".pdf", job.TargetFileName);
            Assert.StartsWith("%PDF", File.ReadAllText(job.InputFilePath));
            // The received file must be the only file left in the LPD folder.
            Assert.Equal([job.InputFilePath], Directory.GetFiles(folders.LpdPath));
        }
        finally
        {
            // The printer is uninstalled before the server stops.
            await manager.UninstallPrinterAsync(new InstalledPrinter(spooler, installed.Printer!));
            lpd.Stop();
        }
    }

    [Fact]
    public async Task IppServerServesADriverlessQueueAndHandsOnItsJob()
    {
        var folders = new TestFolders();
        var queue = new RecordingPrintQueue();
        var cache = new IppPrinterCache();
        var ipp = new IppService(NullLoggerFactory.Instance, folders, Options, cache, queue);
        ipp.Start();
        var manager = CreateManager(folders, cache);
        var spooler = new PrintSpooler { Id = 4722, Name = "Lab", IsDriverless = true };
        // The queue name registered here is the same one the finally block falls back on when
        // installing yields no printer.
        cache.AddTemporaryPrinter("cloud.test", "zenmebex-cloud-client_ND-4722", new InstalledPrinterServerInfo(spooler));
        var installed = await manager.InstallPrinterAsync(spooler, InstalledPrinterType.NetworkDevice);
        try
        {
            Assert.True(installed.IsSuccess, installed.ErrorMessage);
            // CUPS builds the driverless model from the server's attributes in the background; a raw queue has no PPD.
            var ppd = $"/etc/cups/ppd/{installed.Printer!.NameInOs}.ppd";
            // Polls up to 100 times at 100 ms, about 10 seconds in all.
            for (var i = 0; i < 100 && !File.Exists(ppd); i++)
                await Task.Delay(100);
            Assert.True(File.Exists(ppd), "CUPS made no driverless model");
            Lp(installed.Printer!.NameInOs, WritePdf(folders.Root), "Lab results");

            Assert.True(queue.Jobs.TryTake(out var job, TimeSpan.FromSeconds(60)), "no job arrived");
            Assert.Equal(4722, job.PrinterId);
            // CUPS names the job "<its job id> - <title>".
            Assert.EndsWith(" - Lab results", job.DisplayName);
            Assert.Equal("root", job.JobOwner);
            Assert.EndsWith(".pdf", job.TargetFileName);
            Assert.Equal("application/pdf", job.IppAttributes!.GetKeyword("document-format"));
        }
        finally
        {
            // With no installed printer, a local info carrying the known queue name is passed so
            // uninstall still runs for that queue.
            await manager.UninstallPrinterAsync(new InstalledPrinter(spooler, installed.Printer ?? new InstalledPrinterLocalInfo(Guid.Empty, "", null, "zenmebex-cloud-client_ND-4722", InstalledPrinterType.NetworkDevice)));
            ipp.Stop();
        }
    }
}

public class PrintJobRulesTests
{
    [Fact]
    public async Task LpdJobForAQueueNameThatIsNoPrinterIdIsDropped()
    {
        var queue = new RecordingPrintQueue();
        var handler = new LpdHandler(NullLogger<LpdHandler>.Instance, queue);
        // "office" is not a number, so the handler must enqueue nothing; the data file is never
        // created.
        var job = new ZenmeBex.Print.Lpd.Common.PrintJob { Queue = "office", DataFile = new() { Filename = "/tmp/x" } };

        await handler.ProcessAsync(job);

        Assert.Empty(queue.Jobs);
    }

    [Theory]
    [InlineData("%PDF-1.7\n", "pdf")]
    [InlineData("%!PS-Adobe-3.0\n", "ps")]
    [InlineData("\u001b%-12345X@PJL ENTER LANGUAGE=PDF\r\n%PDF-1.4", "pdf")]
    [InlineData("\u001bE\u001b&l0O", "pcl")]
    [InlineData("plain words\n", "txt")]
    public void DataFileLanguageIsReadFromItsFirstBytes(string head, string extension)
    {
        // Only the leading bytes decide the result: a PJL header before %PDF still gives pdf, ESC
        // E gives pcl, and text without a known marker gives txt.
        Assert.Equal(extension, PdlHelper.ToExtension(PdlHelper.Detect(Encoding.ASCII.GetBytes(head))));
    }
}
