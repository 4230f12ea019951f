/*
 * Declares the operating-system side of printer management. The contract covers checking access
 * rights, listing and checking installed drivers, installing, updating and uninstalling printers
 * against a spooler, and making a printer the default. A separate helper configures the owner of a
 * spooler's printer.
 */
using ZalnoBex.Services;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.PrinterManagement;

/// <summary>
/// Installs, updates and removes the cloud's printers in the operating system.
/// </summary>
public interface ISystemPrinterManager
{
    ValidationResult ValidateAccessRights();

    bool NeedsElevatedPermissions(InstalledPrinterServerInfo spooler, InstalledPrinter installedPrinter);

    /// <summary>Null when the installed drivers can't be listed.</summary>
    ValueTask<IReadOnlySet<string>?> ListInstalledDriverNamesAsync(CancellationToken cancellationToken = default);

    bool IsDriverInstalled(Driver driver);

    ValueTask SetAsDefaultPrinterAsync(string nameInOs);

    /// <summary>
    /// Install and update both take the spooler that the new printer entry should point at and
    /// report their outcome as a PrinterInstallResult.
    /// </summary>
    ValueTask<PrinterInstallResult> InstallPrinterAsync(PrintSpooler spooler, InstalledPrinterType type,
        CancellationToken cancellationToken = default);

    ValueTask<PrinterUninstallResult> UninstallPrinterAsync(InstalledPrinter installedPrinter,
        CancellationToken cancellationToken = default);

    ValueTask<PrinterInstallResult> UpdatePrinterAsync(InstalledPrinter installedPrinter, PrintSpooler spooler,
        CancellationToken cancellationToken = default);
}

public interface IPrinterAccessRightsHelper
{
    ValueTask ConfigurePrinterOwnerAsync(InstalledPrinterServerInfo spooler);
}
