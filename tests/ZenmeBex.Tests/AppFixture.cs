using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Service.Supplier;

namespace ZenmeBex.Tests;

/// <summary>
/// What the desktop app runs against, each started by its README command: the cloud stand-in (from a copy
/// of its build output, whose data the tests may change) and the worker service with its default settings.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    /// <summary>
    /// The same host and port as the cloud's --urls entry 5443, which the readiness check also
    /// probes; SignInAsync and RevokeAsync send to it.
    /// </summary>
    public const string DataCenter = "https://localhost:5443/";
    /// <summary>
    /// The stdout and stderr handlers append from separate threads, so every read and write of this
    /// builder takes its lock.
    /// </summary>
    private readonly StringBuilder _cloudOutput = new();
    private Process? _cloud;
    private Process? _worker;

    /// <summary>
    /// The folder is made when the fixture is constructed, before InitializeAsync. It becomes the
    /// cloud's working directory, so data changed by tests never touches the build output.
    /// </summary>
    public string CloudDirectory { get; } = Directory.CreateTempSubdirectory("cloud-").FullName;

    public string CloudOutput
    {
        get { lock (_cloudOutput) return _cloudOutput.ToString(); }
    }

    public async Task InitializeAsync()
    {
        // File.Copy does not overwrite, which is fine in a fresh folder; a missing data.json or
        // scans.json throws here.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "CloudServer.*").Append(Path.Join(AppContext.BaseDirectory, "data.json"))
                     .Append(Path.Join(AppContext.BaseDirectory, "scans.json")))
            File.Copy(file, Path.Join(CloudDirectory, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Join(CloudDirectory, "scans"));
        foreach (var file in Directory.GetFiles(Path.Join(AppContext.BaseDirectory, "scans")))
            File.Copy(file, Path.Join(CloudDirectory, "scans", Path.GetFileName(file)));

        _cloud = Process.Start(new ProcessStartInfo("dotnet", ["CloudServer.dll",
            "--urls", "https://127.0.0.1:443;https://127.0.0.1:5443;https://127.0.0.1:5444",
            "--Kestrel:Certificates:Default:Path=/var/lib/zenmebex/cloud-stand-in/cert.pem",
            "--Kestrel:Certificates:Default:KeyPath=/var/lib/zenmebex/cloud-stand-in/key.pem"])
        {
            WorkingDirectory = CloudDirectory, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _cloud.OutputDataReceived += (_, e) => { lock (_cloudOutput) _cloudOutput.AppendLine(e.Data); };
        _cloud.ErrorDataReceived += (_, e) => { lock (_cloudOutput) _cloudOutput.AppendLine(e.Data); };
        _cloud.BeginOutputReadLine();
        _cloud.BeginErrorReadLine();

        // A leftover socket would satisfy the wait below before this worker is ready, so it is
        // removed first.
        var socket = WorkerIpcConfiguration.GetSocketPath(new BaseFolderSupplier());
        if (File.Exists(socket))
            File.Delete(socket);
        // PATH puts stubs/DriverStore, reached from the build output folder, ahead of the system
        // path, so the worker finds those programs first.
        _worker = Process.Start(new ProcessStartInfo("dotnet", ["ZenmeBex.WorkerService.dll"])
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true,
            Environment =
            {
                ["ZENMEBEX_DRIVER_STORE"] = Directory.CreateTempSubdirectory("driver-store-").FullName,
                ["PATH"] = Path.GetFullPath(Path.Join(AppContext.BaseDirectory, "../../../../../stubs/DriverStore")) + ":" + Environment.GetEnvironmentVariable("PATH"),
            },
        })!;
        // Reading the redirected stdout, even with an empty handler, keeps the pipe drained so the
        // worker cannot block on a full buffer.
        _worker.OutputDataReceived += (_, _) => { };
        _worker.BeginOutputReadLine();
        // Polls up to 300 times at 100 ms, about 30 seconds plus connect time. A failure reports
        // the cloud's output.
        for (var i = 0; i < 300 && !(File.Exists(socket) && await ListensAsync(5443)); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(socket) && await ListensAsync(5443), CloudOutput);
    }

    public Task DisposeAsync()
    {
        // Both processes are null-safe here, so a fixture whose start failed part way can still be
        // disposed.
        foreach (var process in new[] { _worker, _cloud })
        {
            process?.Kill(entireProcessTree: true);
            process?.WaitForExit();
        }
        return Task.CompletedTask;
    }

    public static async Task<bool> ListensAsync(int port)
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>The code the cloud stand-in issued last for this e-mail, from its log.</summary>
    public async Task<string> LastCodeAsync(string email)
    {
        // The e-mail is escaped, so a '.' or '+' in it matches literally. The loop waits up to
        // about 10 seconds. Last() picks the newest code when the log holds several for this
        // e-mail, and throws if none appeared.
        var pattern = $@"the code for {Regex.Escape(email)} is (\d+)";
        for (var i = 0; i < 100 && !Regex.IsMatch(CloudOutput, pattern); i++)
            await Task.Delay(100);
        return Regex.Matches(CloudOutput, pattern).Last().Groups[1].Value;
    }

    /// <summary>A token for the user, through the cloud's sign-in page and token route, as a web sign-in gets it.</summary>
    public async Task<string> SignInAsync(string email)
    {
        // Redirects are not followed, so the authorize page's redirect to the custom-scheme
        // callback stays readable in Location; its query carries the code.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(DataCenter) };
        const string callback = "com.zenmebex.zalnobex:/test";
        using var page = await http.GetAsync($"oauth2/authorize?response_type=code&redirect_uri={Uri.EscapeDataString(callback)}&login_hint={Uri.EscapeDataString(email)}");
        var code = System.Web.HttpUtility.ParseQueryString(page.Headers.Location!.Query)["code"]!;
        // The code is redeemed with the same redirect_uri and the device id "test-device", the one
        // AppRun.SignedInHome writes.
        using var answer = await http.PostAsync("oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = callback, ["device_id"] = "test-device",
        }));
        using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync());
        return json.RootElement.GetProperty("access_token").GetString()!;
    }

    public async Task RevokeAsync(string token)
    {
        // EnsureSuccessStatusCode turns any non-2xx answer into an HttpRequestException.
        using var http = new HttpClient { BaseAddress = new Uri(DataCenter) };
        (await http.PostAsync("oauth2/revoke", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }))).EnsureSuccessStatusCode();
    }

    /// <summary>Changes the cloud stand-in's data file, which it reads at each request.</summary>
    public void ChangeData(Func<string, string> change)
    {
        var file = Path.Join(CloudDirectory, "data.json");
        File.WriteAllText(file, change(File.ReadAllText(file)));
    }

    /// <summary>The app's printers in CUPS with their addresses, or what lpstat tells with these options.</summary>
    public static string Printers(params string[] options)
    {
        // With no options this is lpstat -v, one "device for NAME: URI" line per queue. Reading
        // stdout to the end before WaitForExit avoids a deadlock on a full pipe.
        using var process = Process.Start(new ProcessStartInfo("lpstat", options.Length > 0 ? options : ["-v"]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    public static void RemovePrinters()
    {
        // Only queues whose name starts with zenmebex-cloud-client_ are removed, one lpadmin -x
        // after another.
        foreach (Match match in Regex.Matches(Printers(), @"device for (zenmebex-cloud-client_\S+):"))
            Process.Start("lpadmin", ["-x", match.Groups[1].Value])!.WaitForExit();
    }

    public static async Task<string> WaitForPrinterAsync(string uri)
    {
        // Waits up to about 60 seconds. The listing is returned even on timeout, so the caller's
        // assertion shows what CUPS had.
        for (var i = 0; i < 600 && !Printers().Contains(uri); i++)
            await Task.Delay(100);
        return Printers();
    }
}

/// <summary>
/// xUnit gives every class marked [Collection("app")] one shared AppFixture, started before its
/// first test and disposed after its last, and runs those classes' tests one at a time.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}
