/*
 * Carries the worker's install outcome as either a printer or an error message. Responses are
 * built with Success or Error and read back through the two Try-style checks.
 */
using System.Diagnostics.CodeAnalysis;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.Ipc.Models;

/// <summary>The worker's answer to a printer install: the installed printer or the error.</summary>
public sealed class PrinterElevatedInstallResponse
{
    public InstalledPrinterLocalInfo? Printer { get; set; }

    public string? ErrorMessage { get; set; }

    public static PrinterElevatedInstallResponse Success(InstalledPrinterLocalInfo printer) => new() { Printer = printer };

    public static PrinterElevatedInstallResponse Error(string message) => new() { ErrorMessage = message };

    public bool HasErrorMessage([NotNullWhen(true)] out string? errorMessage)
    {
        errorMessage = ErrorMessage;
        return errorMessage is not null;
    }

    /// <summary>
    /// Success needs a printer and no error message, so a response carrying both counts as failed.
    /// </summary>
    public bool IsSuccess([NotNullWhen(true)] out InstalledPrinterLocalInfo? printer)
    {
        printer = Printer;
        return printer is not null && ErrorMessage is null;
    }
}
