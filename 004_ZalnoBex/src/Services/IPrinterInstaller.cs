using ZalnoBex.Ipc;

namespace ZalnoBex.Services;

/// <summary>
/// Installs printers in the user session and removes installs in the user session and the service session.
/// </summary>
internal interface IPrinterInstaller
{
    /// <summary>
    /// Starts an installation session
    /// </summary>
    Task<IPrinterInstallScope> BeginAsync(CancellationToken cancellationToken);
    
    /// <summary>
    /// Removes all print queues without an associated driver package and their backing port monitors.
    /// Returns the names of orphaned port monitors that could not yet be removed because Windows still
    /// holds the printmon.dll module in the spooler process. Callers should retry those names later
    /// via the spooler <c>EnumMonitors</c> API even after the PowerShell <c>Get-PrinterPort</c> view
    /// no longer lists them.
    /// </summary>
    Task<List<string>> RemoveAllAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Conservative variant of <see cref="RemoveAllAsync"/> that only removes printer queues whose
    /// driver is no longer installed. Unlike <see cref="RemoveAllAsync"/>, this is safe to call on
    /// every sync loop iteration because it leaves currently-installed printers untouched.
    ///
    /// Use this for periodic "prune gone drivers" cleanup. Reserve <see cref="RemoveAllAsync"/> for
    /// when the router actually was disconnected / stopped again.
    /// </summary>
    Task<List<string>> PruneMissingDriversAsync(CancellationToken cancellationToken);
}
