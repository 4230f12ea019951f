using ZenmeBex.Service.Exc;

namespace ZenmeBex.Utils;

/// <summary>
/// Builds and runs the Windows shell commands the app needs.
/// </summary>
public static class CommandHelper
{
    /// <summary>
    /// The shell opens the address in the user's default browser.
    /// </summary>
    public static string[] CreateOpenWebPageCommand(string url) => ["explorer.exe", url];

    /// <summary>
    /// Runs the command (program first, then its arguments) and fails if it does not exit with 0.
    /// </summary>
    public static async Task ExecuteCommand(string[] command)
    {
        var exitCode = await PrinterManagement.CommandHelper.ExecuteCommandAsync(command[0], CancellationToken.None, command[1..]);
        if (exitCode != 0)
        {
            throw new ServiceException($"{command[0]} exited with code {exitCode}");
        }
    }
}
