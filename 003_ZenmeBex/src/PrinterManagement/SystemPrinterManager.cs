/*
 * Installs, updates and removes macOS print queues that point back at this application's own print
 * server, and sets the default printer. InstallPrinterAsync derives a queue name and
 * UpdatePrinterAsync reuses the stored one. Both go through InstallPrinterInternalAsync, which
 * creates an IPP queue for driverless spoolers, using a temporary generated AirPrint PPD when
 * possible, or an LPD queue whose PPD comes from the system PPD folder, the bundled default or a
 * downloaded settings file. Queue commands run through CommandHelper, and install or uninstall
 * failures other than cancellation are logged and returned as result messages instead of being
 * thrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.Data;
using ZenmeBex.Ipp;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using ZalnoBex.Helpers;
using ZalnoBex.Services;

namespace ZenmeBex.PrinterManagement;

[SupportedOSPlatform("MacOS")]
public sealed class SystemPrinterManager : ISystemPrinterManager
{
    /// <summary>
    /// Recorded as the model in the local info of every installed printer, on both the IPP and the
    /// LPD branch.
    /// </summary>
    private const string DriverlessModel = "everywhere";

    private readonly ILogger<SystemPrinterManager> _logger;
    private readonly PrintServerOptions _options;
    private readonly IDownloader _downloader;
    private readonly PpdDefaultsProvider _defaultsProvider;
    /// <summary>
    /// Downloaded settings PPDs are kept under the root folder's "ppd" subdirectory and reused on
    /// later installs when the file already exists.
    /// </summary>
    private readonly string _settingsDirectoryPath;
    private readonly string _defaultDriverPath;

    public SystemPrinterManager(ILogger<SystemPrinterManager> logger, IOptions<PrintServerOptions> options,
        IDownloader downloader, IFolderSupplier folderSupplier, IAppFolderSupplier appFolderSupplier,
        PpdDefaultsProvider defaultsProvider)
    {
        _logger = logger;
        _options = options.Value;
        _downloader = downloader;
        _defaultsProvider = defaultsProvider;
        _settingsDirectoryPath = Path.Join(folderSupplier.RootDirPath, "ppd");
        // Used when a driver has neither a settings URL nor an InfFileName.
        _defaultDriverPath = Path.Join(appFolderSupplier.ResourcePath, "default-driver.ppd");
    }

    public ValidationResult ValidateAccessRights()
    {
        // Queue install and delete commands are gated on membership in the _lpadmin group; this
        // only reports the result and changes nothing.
        if (!MacCatalystGroupsHelper.IsCurrentUserInGroup("_lpadmin"))
        {
            return ValidationResult.Error("User is not part of _lpadmin group");
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// Always false on this platform, whatever spooler or printer is passed.
    /// </summary>
    public bool NeedsElevatedPermissions(InstalledPrinterServerInfo spooler, InstalledPrinter installedPrinter)
    {
        return false;
    }

    /// <summary>
    /// Returns a null set rather than an installed-driver list; no driver enumeration happens here.
    /// </summary>
    public ValueTask<IReadOnlySet<string>?> ListInstalledDriverNamesAsync(CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult<IReadOnlySet<string>?>(null);
    }

    public bool IsDriverInstalled(Driver driver)
    {
        // The driver .ppd files are shipped as resources within the app or downloaded from an external system.
        return true;
    }

    public async ValueTask SetAsDefaultPrinterAsync(string nameInOs)
    {
        try
        {
            // Only CommandExecutionException is caught and logged, so the caller sees no failure
            // for it; any other exception propagates.
            await CommandHelper.ExecuteDefaultPrinterCommandAsync(nameInOs).ConfigureAwait(false);
        }
        catch (CommandExecutionException ex)
        {
            _logger.LogError(ex, "Failed to set printer {PrinterName} as default", nameInOs);
        }
    }

    public ValueTask<PrinterInstallResult> InstallPrinterAsync(
        PrintSpooler spooler, InstalledPrinterType type, CancellationToken cancellationToken = default)
    {
        // For example type abbreviation "ipp" and spooler id 12 give
        // "zenmebex-cloud-client_ipp-12"; UpdatePrinterAsync reuses the stored name so the same
        // queue is replaced.
        var nameInOs = $"zenmebex-cloud-client_{type.AsPortAbbreviation()}-{spooler.Id}";
        return InstallPrinterInternalAsync(spooler, nameInOs, type, cancellationToken);
    }

    public async ValueTask<PrinterUninstallResult> UninstallPrinterAsync(
        InstalledPrinter installedPrinter, CancellationToken cancellationToken = default)
    {
        try
        {
            // Cancellation is checked only before the delete command. The filter below leaves
            // OperationCanceledException out, so cancellation propagates instead of turning into a
            // failure result.
            cancellationToken.ThrowIfCancellationRequested();

            await CommandHelper.ExecuteDeletePrinterCommandAsync(installedPrinter.LocalInfo.NameInOs).ConfigureAwait(false);
            _logger.LogDebug("Successfully uninstalled printer {PrinterName}.", installedPrinter.ServerInfo.Name);
            return new(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to uninstall printer {PrinterName}.", installedPrinter.ServerInfo.Name);
            return new(ex.Message);
        }
    }

    public ValueTask<PrinterInstallResult> UpdatePrinterAsync(
        InstalledPrinter installedPrinter, PrintSpooler spooler,
        CancellationToken cancellationToken = default)
    {
        var localInfo = installedPrinter.LocalInfo;
        // Reusing the stored OS name and type makes the install command target the existing queue
        // with the spooler's current data.
        return InstallPrinterInternalAsync(spooler, localInfo.NameInOs, localInfo.Type, cancellationToken);
    }

    private async ValueTask<PrinterInstallResult> InstallPrinterInternalAsync(PrintSpooler spooler,
        string nameInOs, InstalledPrinterType type, CancellationToken cancellationToken)
    {
        var spoolerName = spooler.Name;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var displayName = $"{spoolerName} - ZenmeBex";
            // The IsConfigured flag and ConfiguredSettingsId on this local info are set only on
            // the LPD branch when the driver has a settings URL.
            var localInfo = new InstalledPrinterLocalInfo(Guid.Empty, DriverlessModel, null, nameInOs, type);

            if (spooler.IsDriverless)
            {
                // Driverless printers are served over the IPP queue endpoint.
                var printerUri = $"ipps://{_options.BindAddress}:{_options.IppPort}/ipp/print/{spooler.Id}";
                // A null path means no PPD was generated, and null is passed on to the install
                // command.
                var ppdPath = await TryGenerateAirPrintPpdAsync(printerUri, spooler.Id, cancellationToken).ConfigureAwait(false);
                // The finally block deletes the temporary PPD even when the install command throws
                // or cancellation is detected.
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    await CommandHelper.ExecuteInstallIppPrinterCommandAsync(printerUri, nameInOs, displayName, ppdPath).ConfigureAwait(false);
                }
                finally
                {
                    if (ppdPath is not null)
                    {
                        TryDeleteTemporaryFile(ppdPath);
                    }
                }
            }
            else
            {
                // A non-driverless spooler must have a driver. The ArgumentException is caught by
                // the outer handler and returned as a failure message.
                var driver = spooler.Driver
                             ?? throw new ArgumentException("Printer does not have a driver configured", nameof(spooler));

                var driverPath = await GetDriverPathAsync(driver, cancellationToken).ConfigureAwait(false);

                // Checked for every source, including the system folder and bundled default paths,
                // so a missing PPD becomes a failure result before any queue is created.
                if (!File.Exists(driverPath))
                {
                    _logger.LogError("Driver not found - {DriverPath}", driverPath);
                    return new("Driver not found - " + driverPath);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The LPD queue name on the local server is the spooler id, for example "/12" for
                // spooler 12.
                await CommandHelper.ExecuteInstallLpdPrinterCommandAsync(
                    $"lpd://{_options.BindAddress}:{_options.LpdPort}/{spooler.Id}", nameInOs, displayName, driverPath).ConfigureAwait(false);

                // Records which settings were applied, so the printer is marked configured only
                // when a settings-URL PPD was used.
                if (!string.IsNullOrEmpty(driver.SettingsUrl))
                {
                    localInfo.IsConfigured = true;
                    localInfo.ConfiguredSettingsId = driver.SettingsId;
                }
            }

            _logger.LogDebug("Successfully installed printer {PrinterName}", spoolerName);
            return new(localInfo);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to install printer {PrinterName}", spoolerName);
            return new(ex.Message);
        }
    }

    /// <summary>
    /// Generates an AirPrint PPD for the driverless printer with Apple's ipp2ppd. Returns <c>null</c>
    /// if the tool is unavailable or fails, falling back to the generic <c>everywhere</c> driver model.
    /// </summary>
    /// <param name="printerUri">The IPP queue URI of the printer.</param>
    /// <param name="spoolerId">The spooler id, used to look up the printer's IPP defaults.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    /// <returns>The path to the temporary PPD file; <c>null</c> if the generic model should be used.</returns>
    private async ValueTask<string?> TryGenerateAirPrintPpdAsync(string printerUri, int spoolerId, CancellationToken cancellationToken)
    {
        // Both the tool and its template must exist; if either is missing, generation is skipped
        // without an error.
        if (!File.Exists(CommandHelper.Ipp2PpdPath) ||
            !File.Exists(CommandHelper.AirPrintPpdTemplatePath))
        {
            _logger.LogWarning("ipp2ppd is not available, falling back to the {DriverName} model.", DriverlessModel);
            return null;
        }

        try
        {
            // IPP defaults are looked up per spooler and fed into the generated PPD. Any failure
            // except cancellation falls back to null.
            var defaults = await _defaultsProvider.GetDefaultsAsync(spoolerId, cancellationToken).ConfigureAwait(false);
            return await CommandHelper.GenerateAirPrintPpdAsync(printerUri, defaults, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to generate an AirPrint PPD, falling back to the {DriverName} model.", DriverlessModel);
            return null;
        }
    }

    /// <summary>
    /// A failed delete is only logged, so cleanup never overrides the install result.
    /// </summary>
    private void TryDeleteTemporaryFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete the temporary file {FilePath}", path);
        }
    }

    private async ValueTask<string> GetDriverPathAsync(Driver driver, CancellationToken cancellationToken)
    {
        // Without a settings URL the PPD is a system one named by InfFileName, for example "X.ppd"
        // becomes /Library/Printers/PPDs/Contents/Resources/X.ppd, or the bundled default when
        // InfFileName is empty.
        if (string.IsNullOrEmpty(driver.SettingsUrl))
        {
            return string.IsNullOrEmpty(driver.InfFileName) ? _defaultDriverPath :
                $"/Library/Printers/PPDs/Contents/Resources/{driver.InfFileName}";
        }

        var settingsFileName = driver.SettingsFileName;
        // The local name is the driver's DisplayName plus the extension of SettingsFileName, or
        // ".ppd" when that is null. For example, DisplayName "Office" with SettingsFileName "a.gz"
        // gives "Office.gz".
        settingsFileName = driver.DisplayName + (settingsFileName == null ? ".ppd" : Path.GetExtension(settingsFileName));
        var settingsPath = _settingsDirectoryPath + "/" + settingsFileName;
        // DisplayName can contain path separators or "..", so the joined path is resolved and must
        // sit directly in the settings folder. A name like "../x" resolves to the parent folder
        // and is rejected.
        if (!IsDirectlyInside(_settingsDirectoryPath, settingsPath))
        {
            throw new ArgumentException("Invalid driver settings file name - " + settingsFileName, nameof(driver));
        }

        // An existing file is reused as is; a download happens only when nothing is stored under
        // this name.
        if (!File.Exists(settingsPath))
        {
            var result = await _downloader
                .DownloadFileAsync(new Uri(driver.SettingsUrl), settingsFileName, null, cancellationToken).ConfigureAwait(false);

            // The folder is created only when needed, right before the downloaded file is moved
            // in. The move overwrites any file that appeared at the target in the meantime.
            Directory.CreateDirectory(_settingsDirectoryPath);

            File.Move(result.Path, settingsPath, true);
            // Sets the mode so the owner can read and write and group and other users can read.
            File.SetUnixFileMode(settingsPath,
                UnixFileMode.OtherRead | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }

        return settingsPath;
    }

    /// <summary>
    /// Checks that filePath resolves to a file exactly one level inside directoryPath, not in a
    /// subfolder or above it.
    /// </summary>
    private static bool IsDirectlyInside(string directoryPath, string filePath)
    {
        var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
        var fullFile = Path.GetFullPath(filePath);
        var parent = Path.GetDirectoryName(fullFile);
        // Parents are compared ordinally after trailing separators are trimmed, and a path ending
        // in a separator has an empty file name and fails.
        return parent is not null
               && string.Equals(Path.TrimEndingDirectorySeparator(parent), fullDirectory, StringComparison.Ordinal)
               && !string.IsNullOrEmpty(Path.GetFileName(fullFile));
    }
}
