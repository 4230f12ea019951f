/*
 * Installs, updates and removes local print queues for spoolers by running lpadmin. Failures
 * inside the work are caught and returned as PrinterInstallResult or PrinterUninstallResult
 * errors. Install and update share one path: resolve a PPD driver file, check that it exists, add
 * the queue pointing at a local lpd device, and optionally make it the default. The PPD comes from
 * the app bundle, from the system PPD directory, or from a settings file that is downloaded into a
 * ppd folder under the root directory and cached there. Access rights are checked through
 * membership in the _lpadmin group.
 */
using System.Runtime.Versioning;
using Foundation;
using Microsoft.Extensions.Logging;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZalnoBex.Helpers;

namespace ZalnoBex.Services.Impl;

#pragma warning disable CS9113
[SupportedOSPlatform("MacOS")]
public sealed class MacCatalystPrinterManager(
    ILogger<MacCatalystPrinterManager> logger,
    IDownloader downloader,
    IFolderSupplier folderSupplier
) : ISystemPrinterManager
{
    private const string DefaultRelativeDriverPath = "Contents/Resources/default.ppd";
    private const string SystemDriverDirectoryPath = "/Library/Printers/PPDs/Contents/Resources/";
    /// <summary>
    /// Downloaded settings PPDs are cached here. The folder is created only when a download
    /// happens.
    /// </summary>
    private readonly string _settingsDirectoryPath = Path.Join(folderSupplier.RootDirPath, "ppd");

    public ValidationResult ValidateAccessRights()
    {
        // Compares the current user's group ids with the group's gid. A group name the system does
        // not know also yields false.
        if (!MacCatalystGroupsHelper.IsCurrentUserInGroup("_lpadmin"))
        {
            return ValidationResult.Error("User is not part of _lpadmin group");
        }

        return ValidationResult.Success();
    }

    public ValueTask<PrinterInstallResult> InstallPrinterAsync(PrintSpooler spooler, InstalledPrinterType type)
    {
        // Example: a spooler with Id 42 gives "zenmebex-cloud-client_<abbrev>-42"; the id keeps
        // names unique per spooler and type.
        var nameInOs = $"zenmebex-cloud-client_{type.AsPortAbbreviation()}-{spooler.Id}";

        return InstallPrinterInternalAsync(spooler, nameInOs, type);
    }
    
    public ValueTask<PrinterUninstallResult> UninstallPrinterAsync(InstalledPrinter installedPrinter)
    {
        try
        {
            // Deletes by the OS queue name stored at install time. The result reports success
            // whenever the command launches and returns without an exception.
            MacCatalystCLIs.ExecuteDeletePrinterCommand(installedPrinter.LocalInfo.NameInOs);

            logger.LogDebug("Successfully uninstalled printer {PrinterName}.", installedPrinter.ServerInfo.Name);

            return ValueTask.FromResult(new PrinterUninstallResult(true));
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to uninstall printer {PrinterName}.", installedPrinter.ServerInfo.Name);

            return ValueTask.FromResult(new PrinterUninstallResult(e.Message));
        }
    }

    public ValueTask<PrinterInstallResult> UpdatePrinterAsync(InstalledPrinter installedPrinter, PrintSpooler spooler)
    {
        var localInfo = installedPrinter.LocalInfo;
        // Reuses the stored queue name and type, so lpadmin -p reconfigures that same queue with
        // the spooler's current driver and name instead of creating a new one.
        return InstallPrinterInternalAsync(spooler, localInfo.NameInOs, localInfo.Type);
    }

    private async ValueTask<PrinterInstallResult> InstallPrinterInternalAsync(
        PrintSpooler spooler,
        string nameInOs, 
        InstalledPrinterType type
    )
    {
        // Thrown before the try, so a spooler without a driver reaches the caller as an exception,
        // not as an error result.
        var driver = spooler.Driver ?? throw new ArgumentException("Printer does not have a driver configured", nameof(spooler));
        
        var spoolerName = spooler.Name;
        try
        {
            // May download the settings file. Failures in the download or the path check land in
            // the catch below.
            var driverPath = await GetDriverPathAsync(driver);

            if (!File.Exists(driverPath))
            {
                logger.LogError("Driver not found - {DriverPath}", driverPath);

                return new PrinterInstallResult("Driver not found - " + driverPath);
            }

            // Passed to lpadmin -D as the queue description, while nameInOs stays the queue's
            // identifier.
            var displayName = spoolerName + " - ZenmeBex";
            // Create and configure printer
            MacCatalystCLIs.ExecuteInstallPrinterCommand(
                spooler.Id,
                nameInOs, 
                displayName,
                driverPath
            );
            
            // The block below sets IsConfigured and ConfiguredSettingsId when the driver has a
            // settings URL, which is the same case in which GetDriverPathAsync used the downloaded
            // settings file.
            var installedPrinterLocalInfo = new InstalledPrinterLocalInfo(
                driver.Id,
                driver.Name,
                null,
                nameInOs,
                type,
                false,
                null
            );

            if (!string.IsNullOrEmpty(driver.SettingsUrl))
            {
                installedPrinterLocalInfo.IsConfigured = true;
                installedPrinterLocalInfo.ConfiguredSettingsId = driver.SettingsId;
            }

            if (spooler.SetAsDefault)
            {
                // Runs after the queue has been added, so the name it makes default already
                // exists.
                MacCatalystCLIs.ExecuteDefaultPrinterCommand(nameInOs);
            }

            logger.LogDebug("Successfully installed printer {PrinterName}", spoolerName);

            return new PrinterInstallResult(installedPrinterLocalInfo);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to install printer {PrinterName}", spoolerName);

            return new PrinterInstallResult(e.Message);
        }
    }

    /// <summary>
    /// Chooses the PPD path from the driver's fields. With no settings URL and no InfFileName it
    /// returns the bundle's default.ppd. With no settings URL and an InfFileName it returns that
    /// file in the system PPD directory. With a settings URL it returns a per-driver file in the
    /// ppd folder, downloaded once and reused while it exists.
    /// </summary>
    private async ValueTask<string> GetDriverPathAsync(Driver driver)
    {
        if (string.IsNullOrEmpty(driver.SettingsUrl))
        {
            return string.IsNullOrEmpty(driver.InfFileName) 
                ? Path.Join(NSBundle.MainBundle.BundlePath, DefaultRelativeDriverPath)
                : EnsureWithinDirectory(SystemDriverDirectoryPath, SystemDriverDirectoryPath + driver.InfFileName);
        }

        var settingsFileName = driver.SettingsFileName;
        // For example, DisplayName "Office" with SettingsFileName "a.PPD" gives "Office.PPD", and
        // a null SettingsFileName gives "Office.ppd". A name without an extension gives plain
        // "Office". The stem of SettingsFileName is never used.
        settingsFileName = driver.DisplayName + (settingsFileName == null ? ".ppd" : Path.GetExtension(settingsFileName));
        // DisplayName could contain separators or "..", so the combined path is checked to stay
        // inside the ppd folder before it is used.
        var settingsPath = EnsureWithinDirectory(_settingsDirectoryPath, _settingsDirectoryPath + "/" + settingsFileName);

        if (!File.Exists(settingsPath))
        {
            // A file that is already present is reused without a download, so new settings at the
            // same URL and file name are not fetched.
            var result = await downloader.DownloadFileAsync(new(driver.SettingsUrl), settingsFileName);

            // Created just before the move because File.Move fails when the destination folder is
            // missing. The true argument overwrites any existing file.
            Directory.CreateDirectory(_settingsDirectoryPath);
            File.Move(result.Path, settingsPath, true);
            // Sets mode 0644: the owner can read and write, and group and others can read.
            File.SetUnixFileMode(settingsPath, UnixFileMode.OtherRead | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }

        return settingsPath;
    }

    /// <summary>
    /// Returns path unchanged when its full form lies under directoryPath and throws
    /// ArgumentException otherwise. The added trailing separator stops "/base/ppd" from matching
    /// "/base/ppdx". For example, "/base/ppd/../x.ppd" resolves to "/base/x.ppd" and is rejected.
    /// The ordinal comparison is case-sensitive.
    /// </summary>
    private static string EnsureWithinDirectory(string directoryPath, string path)
    {
        var basePath = Path.GetFullPath(directoryPath);
        if (!Path.EndsInDirectorySeparator(basePath))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal))
        {
            throw new ArgumentException("Driver file path is outside of " + directoryPath, nameof(path));
        }

        return path;
    }
}
