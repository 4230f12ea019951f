using System.Diagnostics;

namespace ZenmeBex.Helper;

/// <summary>
/// The Windows command-line tools that the worker service runs, and their execution.
/// </summary>
public static class WindowsServiceCLIs
{
    /// <summary>Adds a driver package to the driver store and installs it.</summary>
    public static string CreateUploadCommand(string infFilePath) => $"pnputil /add-driver \"{infFilePath}\" /install";

    /// <summary>
    /// Runs the command through the system shell and returns its exit code; a command that
    /// outlasts the timeout is killed and ends in <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<int> ExecuteAsync(string command, TimeSpan timeout)
    {
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", ["/c", command])
            : new ProcessStartInfo("/bin/sh", ["-c", command]);
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to start {command}");
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        return process.ExitCode;
    }
}
