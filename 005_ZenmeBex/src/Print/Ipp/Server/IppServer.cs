/*
 * Runs an HTTPS IPP endpoint that lets a local client print to the cached printers as if they were
 * driverless IPP printers. Each POST is read whole, parsed by IppMessage.Read, dispatched on its
 * operation code and answered with a message built here. Print-Job writes the document bytes that
 * follow the attributes into a file and awaits the job handler before answering. Received jobs are
 * remembered in memory by id for Get-Job-Attributes and Get-Jobs; Start must run before requests
 * are served.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ZenmeBex.Ipp;
using ZenmeBex.Print.Ipp.Protocol;
using IppHeader = ZenmeBex.Print.Ipp.Protocol.IppHeader;

namespace ZenmeBex.Print.Ipp.Server;

/// <summary>Where the IPP server listens and where it writes the received documents.</summary>
public sealed class IppServerConfiguration
{
    public string Ip { get; set; } = "127.0.0.1";

    public int Port { get; set; }

    public string JobsFolder { get; set; } = Path.GetTempPath();
}

/// <summary>A print job received by the IPP server.</summary>
public sealed record IppReceivedJob(int PrinterId, string FilePath, string JobName, string UserName, long Size,
    List<IppHeader> Attributes);

/// <summary>
/// An IPP server over HTTPS for the printers of the cache, at /ipp/print/{printerId}. It answers
/// what CUPS asks of a driverless printer (Get-Printer-Attributes, Validate-Job, Print-Job,
/// Get-Job-Attributes, Get-Jobs, Cancel-Job) and hands each printed document to the job handler.
/// </summary>
public sealed class IppServer(IppServerConfiguration configuration, IIppPrinterCache printers,
    Func<IppReceivedJob, Task> jobHandler, ILoggerFactory loggerFactory)
{
    private const short PrintJob = 0x02, ValidateJob = 0x04, CancelJob = 0x08, GetJobAttributes = 0x09,
        GetJobs = 0x0a, GetPrinterAttributes = 0x0b;
    private const short Ok = 0x0000, NotFound = 0x0406, BadRequest = 0x0400, NotSupported = 0x0501;

    private readonly ILogger<IppServer> _log = loggerFactory.CreateLogger<IppServer>();
    /// <summary>
    /// Received jobs by server-assigned id; each entry records its printer, so a job query through
    /// another printer's path misses it.
    /// </summary>
    private readonly ConcurrentDictionary<int, (int PrinterId, string Name, string User)> _jobs = new();
    /// <summary>
    /// Incremented with Interlocked, so concurrent Print-Job requests get distinct ids starting at
    /// 1.
    /// </summary>
    private int _lastJobId;
    private WebApplication? _app;

    public void Start()
    {
        Directory.CreateDirectory(configuration.JobsFolder);
        var builder = WebApplication.CreateSlimBuilder();
        // Clears ASP.NET Core's own log providers, so the server logs only through the injected
        // factory.
        builder.Logging.ClearProviders();
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Parse(configuration.Ip), configuration.Port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapPost("/ipp/print/{printerId}", (HttpContext context, string printerId) => HandleAsync(context, printerId));
        // Start blocks until Kestrel is listening, so a request sent right after Start returns is
        // served.
        app.StartAsync().GetAwaiter().GetResult();
        _app = app;
        _log.LogInformation("IPP server listening on https://{Ip}:{Port}", configuration.Ip, configuration.Port);
    }

    public void Stop()
    {
        // The exchange takes the app out exactly once, so a second Stop, or a Stop before Start,
        // returns at once.
        var app = Interlocked.Exchange(ref _app, null);
        if (app is null) return;
        // Off the caller's thread: a UI thread that waits here would hold the continuations.
        Task.Run(async () =>
        {
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();
    }

    private async Task HandleAsync(HttpContext context, string printerIdText)
    {
        // The request is read whole before answering: attributes first, then the document.
        var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body).ConfigureAwait(false);
        // Rewinding lets Read parse the attributes from the start; after Read the position rests
        // at the document data.
        body.Position = 0;
        var request = IppMessage.Read(body);
        // The response echoes the request's version and request id so the client can match it, and
        // its operation group starts with the charset and natural language every IPP response
        // carries first.
        var response = new IppMessage { Version = request.Version, RequestId = request.RequestId };
        response.Groups.Add(new IppGroup(IppMessage.OperationGroup,
        [
            new("attributes-charset", IppTag.Charset, "utf-8"),
            new("attributes-natural-language", IppTag.NaturalLanguage, "en"),
        ]));

        // A path id that is not a number or not in the cache is answered with NotFound, whatever
        // the operation.
        var printer = int.TryParse(printerIdText, out var printerId)
            ? await printers.GetPrinterAsync(printerId).ConfigureAwait(false)
            : null;
        _log.LogDebug("IPP operation {Operation:x4} for printer {PrinterId}", request.Code, printerIdText);
        // Validate-Job and Cancel-Job succeed without any check; any operation not listed is
        // answered with NotSupported.
        response.Code = printer is null ? NotFound : request.Code switch
        {
            GetPrinterAttributes => await DescribePrinterAsync(context, request, response, printer).ConfigureAwait(false),
            ValidateJob => Ok,
            PrintJob => await ReceiveJobAsync(context, request, response, printer, body).ConfigureAwait(false),
            GetJobAttributes => DescribeJob(context, request, response, printer),
            GetJobs => ListJobs(context, response, printer),
            CancelJob => Ok,
            _ => NotSupported,
        };

        context.Response.ContentType = "application/ipp";
        await context.Response.Body.WriteAsync(response.ToBytes()).ConfigureAwait(false);
    }

    private static string PrinterUri(HttpContext context, int printerId)
        => $"ipps://{context.Request.Host}/ipp/print/{printerId}";

    private async Task<short> DescribePrinterAsync(HttpContext context, IppMessage request, IppMessage response, IppCachedPrinter printer)
    {
        // Only string values of requested-attributes are passed on; without that attribute the
        // device is asked with an empty list.
        var requested = request.Attributes(IppMessage.OperationGroup).Find("requested-attributes")?.Values.OfType<string>() ?? [];
        var description = await printer.PrinterDevice.GetAttributesAsync(requested).ConfigureAwait(false);
        var uri = PrinterUri(context, printer.ServerInfo.Id);
        List<IppHeader> attributes =
        [
            new("printer-uri-supported", IppTag.Uri, uri),
            new("uri-security-supported", IppTag.Keyword, "tls"),
            new("uri-authentication-supported", IppTag.Keyword, "none"),
            new("printer-up-time", IppTag.Integer, (int)(Environment.TickCount64 / 1000)),
            .. description?.Headers ?? [],
        ];
        response.Groups.Add(new IppGroup(IppMessage.PrinterGroup, attributes));
        return Ok;
    }

    private async Task<short> ReceiveJobAsync(HttpContext context, IppMessage request, IppMessage response,
        IppCachedPrinter printer, Stream document)
    {
        var operation = request.Attributes(IppMessage.OperationGroup);
        // The id is taken before the file is written, so the default name, e.g. job-3, carries the
        // same number as the reported job.
        var jobId = Interlocked.Increment(ref _lastJobId);
        var jobName = operation.GetKeyword("job-name") ?? $"job-{jobId}";
        var user = operation.GetKeyword("requesting-user-name") ?? string.Empty;
        var path = Path.Join(configuration.JobsFolder, $"ipp-{Guid.NewGuid():N}");
        await using (var file = File.Create(path))
        {
            // Copies from the stream's current position, which IppMessage.Read left after the end
            // of the attributes, so only the document reaches the file.
            await document.CopyToAsync(file).ConfigureAwait(false);
        }

        var attributes = new List<IppHeader>(request.Attributes(IppMessage.JobGroup));
        // The job's own attributes are kept together with the four operation attributes that
        // describe the document and its sender.
        attributes.AddRange(operation.Where(a => a.Name is "job-name" or "requesting-user-name" or "document-format" or "document-name"));
        _jobs[jobId] = (printer.ServerInfo.Id, jobName, user);
        _log.LogInformation("IPP job {JobId} ({JobName}) received for printer {PrinterId}", jobId, jobName, printer.ServerInfo.Id);
        // The handler is awaited before the response is written, so the client's Print-Job waits
        // until the handler has taken the job.
        await jobHandler(new IppReceivedJob(printer.ServerInfo.Id, path, jobName, user, new FileInfo(path).Length, attributes))
            .ConfigureAwait(false);

        response.Groups.Add(new IppGroup(IppMessage.JobGroup, JobAttributes(context, jobId, printer.ServerInfo.Id, jobName, user)));
        return Ok;
    }

    private short DescribeJob(HttpContext context, IppMessage request, IppMessage response, IppCachedPrinter printer)
    {
        // The job must exist and belong to the printer in the path; e.g. job 5 received for
        // printer 2 and asked for under printer 3 is answered with NotFound.
        if (request.Attributes(IppMessage.OperationGroup).GetValue("job-id") is not int jobId
            || !_jobs.TryGetValue(jobId, out var job) || job.PrinterId != printer.ServerInfo.Id)
            return NotFound;

        response.Groups.Add(new IppGroup(IppMessage.JobGroup, JobAttributes(context, jobId, job.PrinterId, job.Name, job.User)));
        return Ok;
    }

    private short ListJobs(HttpContext context, IppMessage response, IppCachedPrinter printer)
    {
        // Each job of this printer goes into its own job group, the way Get-Jobs answers list
        // jobs.
        foreach (var (jobId, job) in _jobs.Where(j => j.Value.PrinterId == printer.ServerInfo.Id))
            response.Groups.Add(new IppGroup(IppMessage.JobGroup, JobAttributes(context, jobId, job.PrinterId, job.Name, job.User)));
        return Ok;
    }

    /// <summary>A received job is handed on at once, so it is reported completed.</summary>
    private static List<IppHeader> JobAttributes(HttpContext context, int jobId, int printerId, string name, string user) =>
    [
        new("job-id", IppTag.Integer, jobId),
        new("job-uri", IppTag.Uri, $"{PrinterUri(context, printerId)}/{jobId}"),
        new("job-printer-uri", IppTag.Uri, PrinterUri(context, printerId)),
        new("job-name", IppTag.Name, name),
        new("job-originating-user-name", IppTag.Name, user),
        new("job-state", IppTag.Enum, 9),
        new("job-state-reasons", IppTag.Keyword, "job-completed-successfully"),
    ];

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        // A new self-signed certificate is made at each Start, for the name localhost and the
        // loopback address.
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        // Backdated a day so a clock running slightly behind does not see it as not yet valid; it
        // lasts five years.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // Reloaded from its PFX export so the certificate carries a private key that TLS on
        // Windows can use; the ephemeral original is disposed.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
