using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Services;

/// <summary>
/// Scope for installing individual printers. Use for new installations and on-demand reinstalls.
/// On dispose, removes the printer addition (Add-Printer) entries for this install session if they were not committed.
/// </summary>
internal interface IPrinterInstallScope : IAsyncDisposable
{
    /// <summary>
    /// Adds one printer queue inside this scope; unless it is committed or retained, it is removed
    /// again on dispose.
    /// </summary>
    Task<PrinterInstallOutcome> InstallAsync(
        PrintSpooler printer,
        InstalledPrinterType type,
        CancellationToken cancellationToken);

    /// <summary>
    /// Marks a queue as part of an already-committed installation.
    /// Retained entries are not removed during dispose.
    /// </summary>
    void Retain(int printerId);

    /// <summary>
    /// Marks currently added queues as committed.
    /// </summary>
    Task CommitAsync(CancellationToken cancellationToken);
}
