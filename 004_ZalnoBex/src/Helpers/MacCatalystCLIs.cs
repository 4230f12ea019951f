/*
 * Runs command-line tools synchronously through the NSTask bindings. It builds lpadmin invocations
 * that add a printer queue, make a queue the default, or delete a queue by name.
 */
using System.Runtime.Versioning;
using ZalnoBex.Binding;

namespace ZalnoBex.Helpers;

[SupportedOSPlatform("MacOS")]
public static class MacCatalystCLIs
{
    public const string LPAdminPath = "/usr/sbin/lpadmin";

    public static void ExecuteCommand(string command, params string[] arguments)
    {
        // The pipe captures the tool's standard output instead of letting it inherit the parent's.
        // Nothing here reads it.
        var outPipe = new NSPipeBinding();
        var bindTask = new NSTaskBinding
        {
            StandardOutput = outPipe,
            LaunchPath = new(command),
            Arguments = Foundation.NSArray.FromStrings(arguments)
        };

        bindTask.Launch();
        // Waits for the tool to exit but does not check its exit status. Only exceptions raised
        // while launching reach the caller.
        bindTask.WaitUntilExit();
    }

    public static void ExecuteInstallPrinterCommand(int printerId, string printerName, string displayName, string driverPath)
    {
        var device = $"lpd://127.0.0.1/{printerId}";
        // -E enables the queue, and -P names the PPD driver file.
        ExecuteCommand(LPAdminPath, "-p", printerName, "-D", displayName, "-E", "-v", device, "-P", driverPath, "-o", $"printer-is-shared=false");
    }

    public static void ExecuteDefaultPrinterCommand(string printerName)
    {
        ExecuteCommand(LPAdminPath, "-d", printerName);
    }

    public static void ExecuteDeletePrinterCommand(string printerName)
    {
        ExecuteCommand(LPAdminPath, "-x", printerName);
    }
}
