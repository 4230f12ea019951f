using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenmeBex.Tests;

/// <summary>
/// The desktop app as a person runs it (README): its screen in text on standard output, a typed line on
/// standard input; its own home folder, so its data and preferences are its own.
/// </summary>
internal sealed class AppRun : IAsyncDisposable
{
    private static readonly string Root = Path.GetFullPath(Path.Join(AppContext.BaseDirectory, "../../../../.."));
    private readonly StringBuilder _output = new();
    private readonly Process _process;
    private int _seen;

    private AppRun(string home)
    {
        Home = home;
        _process = Process.Start(new ProcessStartInfo(Path.Join(Root, "004_ZalnoBex/bin/Debug/net10.0/ZalnoBex"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment =
            {
                ["HOME"] = home,
                ["XDG_CONFIG_HOME"] = Path.Join(home, ".config"),
                ["XDG_DATA_HOME"] = Path.Join(home, ".local/share"),
                ["PATH"] = $"{Root}/stubs/Browser:{Root}/stubs/WindowsShell:{Environment.GetEnvironmentVariable("PATH")}",
            },
        })!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Home { get; }

    /// <summary>The app's data folder, as its AppFolderSupplier names it.</summary>
    public static string DataDirectory(string home) =>
        Directory.CreateDirectory(Path.Join(home, ".config", "ZenmeBex\\A0A39C0F-52D0-4016-ABF1-655562ECA60F\\Data")).FullName;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public bool HasExited => _process.HasExited;

    /// <summary>Starts the app in a new home folder, or in the given one (a later start of the same user).</summary>
    public static AppRun Start(string? home = null)
    {
        home ??= Directory.CreateTempSubdirectory("zalnobex-home-").FullName;
        Directory.CreateDirectory(Path.Join(home, ".config"));
        Directory.CreateDirectory(Path.Join(home, ".local/share"));
        return new AppRun(home);
    }

    /// <summary>A home folder whose app has signed in to the cloud at that address before.</summary>
    public static string SignedInHome(string cloudUrl, string accessToken)
    {
        var home = Directory.CreateTempSubdirectory("zalnobex-home-").FullName;
        File.WriteAllText(Path.Join(DataDirectory(home), "credentials.json"), JsonSerializer.Serialize(new
        {
            BaseUri = cloudUrl,
            Token = new { AccessToken = accessToken, ExpiresAt = DateTimeOffset.UtcNow.AddDays(1) },
            DeviceIdentifier = "test-device",
        }));
        return home;
    }

    /// <summary>The number that the screen printed last for the tray item or control with this text ("t3", "2").</summary>
    public string Number(string text)
    {
        var lines = Output.Split('\n');
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].Trim();
            var space = line.IndexOf(' ');
            if (space > 0 && line[(space + 1)..].StartsWith(text, StringComparison.Ordinal) && (char.IsDigit(line[0]) || line[0] == 't'))
                return line[..space];
        }
        throw new InvalidOperationException($"'{text}' not shown:\n{Output}");
    }

    /// <summary>The number of the control printed last right after the label with this text.</summary>
    public string NumberAfter(string label)
    {
        var lines = Output.Split('\n').Select(l => l.Trim()).ToArray();
        var at = Array.FindLastIndex(lines, l => l == label);
        var control = lines.Skip(at + 1).First(l => char.IsDigit(l[0]));
        return control[..control.IndexOf(' ')];
    }

    /// <summary>Clicks the tray item or control with this text.</summary>
    public void Click(string text) => Type(Number(text));

    public void Type(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Waits until the output after what was waited for last holds the text; returns that output.</summary>
    public async Task<string> WaitForAsync(string text, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            lock (_output)
            {
                var index = _output.ToString(_seen, _output.Length - _seen).IndexOf(text, StringComparison.Ordinal);
                if (index >= 0)
                {
                    var seen = _output.ToString(_seen, index + text.Length);
                    _seen += index + text.Length;
                    return seen;
                }
            }
            await Task.Delay(100);
        }
        throw new TimeoutException($"'{text}' not shown:\n{Output}");
    }

    /// <summary>The app's log file (AppFolderSupplier.ClientLogsPath) so far.</summary>
    private string Log()
    {
        var log = Path.Join(Home, ".local/share", "ZenmeBex\\A0A39C0F-52D0-4016-ABF1-655562ECA60F\\Cache", "MetroLogs", "Client log.log");
        if (!File.Exists(log))
            return "";
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }

    /// <summary>Waits until the app's log holds the text.</summary>
    public async Task WaitForLogAsync(string text)
    {
        for (var i = 0; i < 600 && !Log().Contains(text, StringComparison.Ordinal); i++)
            await Task.Delay(100);
        Assert.True(Log().Contains(text, StringComparison.Ordinal), $"'{text}' not logged:\n{Output}");
    }

    /// <summary>
    /// Waits until a running sync has ended and CUPS has made the model of each driverless queue that this app's
    /// sync set up: CUPS asks the app's print server for it after the queue is added or changed, and a queue
    /// removed, or a print server ended, before that stays raw or takes CUPS down. False when one is missing.
    /// </summary>
    public async Task<bool> WaitForDriverlessModelsAsync()
    {
        bool Missing()
        {
            var log = Log();
            return log.Split("synchronization started").Length > log.Split("synchronization ended").Length
                   || log.Contains("Install phase") && Regex.Matches(AppFixture.Printers(), @"device for (\S+): ipps://")
                       .Any(m => File.GetLastWriteTime($"/etc/cups/ppd/{m.Groups[1].Value}.ppd") < _process.StartTime);
        }
        for (var i = 0; i < 100 && Missing(); i++)
            await Task.Delay(200);
        return !Missing();
    }

    public async Task<bool> WaitForExitAsync(int seconds = 30)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            await _process.WaitForExitAsync(timeout.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            await WaitForDriverlessModelsAsync();
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
    }
}
