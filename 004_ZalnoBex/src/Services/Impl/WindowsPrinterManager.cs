/*
 * Manages Windows print queues through WMI: it creates, updates and removes local printers and the
 * TCP/IP ports they print to, and imports driver settings from a downloaded file. Installing and
 * updating both go through UpdatePrinterCoreAsync, which looks up the OS printer by name and
 * either hands off to InstallCoreAsync or changes the existing queue's driver, default flag,
 * settings and name in place. Every public operation catches its own exceptions, logs them and
 * returns a result object carrying either the new local printer record or an error message. WMI
 * failures are wrapped in WmiException so that messages include the WMI status and error
 * description.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using LinkDotNet.StringBuilder;
using Microsoft.Extensions.Logging;
using ZenmeBex.Data;
using ZenmeBex.Helper;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZalnoBex.Helpers;

namespace ZalnoBex.Services.Impl;

public sealed class WindowsPrinterManager(ILogger<WindowsPrinterManager> logger, IDownloader downloader) : ISystemPrinterManager
{
    /// <summary>
    /// Reports success without doing any check.
    /// </summary>
    public ValidationResult ValidateAccessRights() => ValidationResult.Success();

    public ValueTask<PrinterInstallResult> UpdatePrinterAsync(InstalledPrinter installedPrinter, PrintSpooler spooler)
    {
        var localInfo = installedPrinter.LocalInfo;
        // The printer is looked up under the name and port recorded at install time, so a printer
        // whose spooler was renamed on the server is still found before being renamed below.
        return UpdatePrinterCoreAsync(installedPrinter, spooler, localInfo.Type, localInfo.NameInOs, localInfo.PortName);
    }

    public ValueTask<PrinterInstallResult> InstallPrinterAsync(PrintSpooler spooler, InstalledPrinterType type)
    {
        // Install and rename both derive the OS name from the spooler name with the same suffix,
        // so they stay in step.
        var nameInOs = $"{spooler.Name} - ZenmeBex";
        return UpdatePrinterCoreAsync(null, spooler, type, nameInOs, null);
    }

    public async ValueTask<PrinterInstallResult> UpdatePrinterCoreAsync(InstalledPrinter? installedPrinter,
        PrintSpooler spooler, InstalledPrinterType type, string nameInOs, string? portName)
    {
        // Declared outside the try so the finally block can dispose whatever FindPrinter returned,
        // on every return path.
        ManagementObject? oldPrinter = null;
        try
        {
            oldPrinter = FindPrinter(nameInOs);

            // install new printer
            if (oldPrinter == null)
                return await InstallCoreAsync(spooler, type, nameInOs, portName);

            // update driver
            var driver = spooler.Driver!;
            // Put writes the changed driver back; without it the assignment stays only on the
            // local copy of the WMI object.
            oldPrinter["DriverName"] = driver.Name;
            oldPrinter.Put();

            // The record starts as not configured; only the settings branches below can mark it
            // configured, so with no settings URL it stays unconfigured.
            var localInfo = new InstalledPrinterLocalInfo(driver.Id, driver.Name, portName, nameInOs, type, false);
            var isDefault = oldPrinter["Default"];
            // SetDefaultPrinter is only invoked when WMI reports Default as a bool that is false;
            // a missing or non-bool value skips it. A failure here is only logged and does not
            // fail the update.
            if (spooler.SetAsDefault && isDefault is bool { } boolIsDefault && !boolIsDefault)
            {
                try
                {
                    oldPrinter.InvokeMethod("SetDefaultPrinter", null);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to set printer as default");
                }
            }

            // update settings
            var settingsUrl = driver.SettingsUrl;
            // Settings are re-imported when there is no earlier record, the earlier import did not
            // succeed, or the driver's settings id has changed. For example, stored id "A" with
            // driver id "B" triggers a new import, while "A" and "A" falls through to the else
            // branch.
            if (!string.IsNullOrEmpty(settingsUrl) &&
                (installedPrinter == null || !installedPrinter.LocalInfo.IsConfigured || !string.Equals(driver.SettingsId, installedPrinter.LocalInfo.ConfiguredSettingsId)))
            {
                // A failed import returns false rather than throwing, so the update still succeeds
                // but the record stays unconfigured and the next update will try again.
                var success = await ImportPrinterSettings(nameInOs, driver.Id, settingsUrl);
                if (success)
                {
                    localInfo.IsConfigured = true;
                    localInfo.ConfiguredSettingsId = driver.SettingsId;
                }
            }
            else if (!string.IsNullOrEmpty(settingsUrl))
            {
                // The settings imported before are still the current ones.
                localInfo.IsConfigured = true;
                localInfo.ConfiguredSettingsId = driver.SettingsId;
            }

            // update printer name
            if (installedPrinter != null)
            {
                var newNameInOs = $"{spooler.Name} - ZenmeBex";
                // For example, a printer installed as "Lobby - ZenmeBex" whose spooler is now
                // called "Office" is renamed to "Office - ZenmeBex", and the returned record
                // carries the new name.
                if (!string.Equals(nameInOs, newNameInOs))
                {
                    nameInOs = localInfo.NameInOs = newNameInOs;
                    oldPrinter.InvokeMethod("RenamePrinter", [nameInOs]);
                }
            }

            logger.LogInformation("Successfully updated printer {PrinterName}", spooler.Name);
            return new PrinterInstallResult(localInfo);
        }
        catch (ManagementException me)
        {
            // Wrapping in WmiException adds the WMI status and description to the message returned
            // to the caller.
            var ex = new WmiException(me);
            logger.LogError(ex, "Failed to update printer {PrinterName}", spooler.Name);
            return new PrinterInstallResult(ex.Message);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to update printer {PrinterName}", spooler.Name);
            return new PrinterInstallResult(ex.Message);
        }
        finally
        {
            oldPrinter?.Dispose();
        }
    }

    private async ValueTask<PrinterInstallResult> InstallCoreAsync(PrintSpooler spooler, InstalledPrinterType type,
        string nameInOs, string? portName)
    {
        // Get the driver
        var driver = spooler.Driver;
        // Checked before any port is created, so a spooler with no driver leaves nothing behind.
        if (driver == null)
        {
            return new PrinterInstallResult("Printer does not have a driver configured");
        }

        // Install port
        if (string.IsNullOrEmpty(portName))
        {
            var loginUri = CredentialManager.BaseUri;
            var longHost = Commons.RemoveDiacritism(loginUri.Host);
            // Without a stored port name, one is built from the login host with diacritics
            // removed, the printer type abbreviation and the spooler id, so each spooler and type
            // pair gets its own port; for spooler id 42 the name ends in "_42".
            portName = $"ODC {longHost} - {type.AsPortAbbreviation()}_{spooler.Id}";
        }

        // Install printer
        var spoolerName = spooler.Name;
        try
        {
            // The port must exist before the printer is created, because the printer is bound to
            // it by name.
            SavePort(spooler, portName);
            logger.LogDebug("Successfully installed printer port for {PrinterName}", spoolerName);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to install printer port for {PrinterName}", spoolerName);
            return new PrinterInstallResult(e.Message);
        }

        var printerClass = new ManagementClass("Win32_Printer");
        try
        {
            // The record is built before creation but only returned once the asynchronous create
            // has completed without error.
            var initialLocalInfo = new InstalledPrinterLocalInfo(driver.Id, driver.Name, portName, nameInOs, type, false);
            var taskSource = new TaskCompletionSource();

            // CreatePrinter returns as soon as the create request is sent; awaiting the task
            // source waits for WMI to report completion, and a failure arrives here as a
            // WmiException thrown by the await.
            using var printer = CreatePrinter(nameInOs, portName, driver.Name, printerClass, taskSource);
            await taskSource.Task.ConfigureAwait(false);

            // set as default printer
            if (spooler.SetAsDefault)
            {
                try
                {
                    printer.InvokeMethod("SetDefaultPrinter", null);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to set printer as default");
                }
            }

            // install settings
            // Printer settings must be set by executable after the printer has been installed. Otherwise, they're silently ignored
            var settingsUrl = driver.SettingsUrl;
            if (!string.IsNullOrEmpty(settingsUrl))
            {
                var success = await ImportPrinterSettings(nameInOs, driver.Id, settingsUrl);
                if (success)
                {
                    initialLocalInfo.IsConfigured = true;
                    initialLocalInfo.ConfiguredSettingsId = driver.SettingsId;
                }
            }

            logger.LogInformation("Successfully installed printer {PrinterName}", spoolerName);
            return new PrinterInstallResult(initialLocalInfo);
        }
        catch (ManagementException me)
        {
            var ex = new WmiException(me);
            logger.LogError(ex, "Failed to install printer {PrinterName}", spoolerName);
            return new PrinterInstallResult(ex.Message);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to install printer {PrinterName}", spoolerName);
            return new PrinterInstallResult(ex.Message);
        }
        finally
        {
            // Disposed only after the printer object, which was created from this class, has been
            // disposed by its using declaration.
            printerClass.Dispose();
        }
    }

    /// <summary>
    /// All the work is synchronous; the result is wrapped with ValueTask.FromResult to fit the
    /// async interface.
    /// </summary>
    public ValueTask<PrinterUninstallResult> UninstallPrinterAsync(InstalledPrinter installedPrinter)
    {
        try
        {
            var localInfo = installedPrinter.LocalInfo;
            // The printer is deleted before its port, so the port is no longer in use by this
            // printer when it is removed; both deletes treat "not found" as success, so
            // uninstalling twice does not fail.
            DeletePrinter(localInfo.NameInOs);

            var portName = localInfo.PortName;
            if (portName != null)
                DeletePort(portName);

            logger.LogInformation("Successfully uninstalled printer {PrinterName}", installedPrinter.ServerInfo.Name);
            return ValueTask.FromResult(new PrinterUninstallResult(true));
        }
        catch (ManagementException me)
        {
            var ex = new WmiException(me);
            logger.LogError(ex, "Failed to uninstall printer {PrinterName}", installedPrinter.ServerInfo.Name);
            return ValueTask.FromResult(new PrinterUninstallResult(ex.Message));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to uninstall printer {PrinterName}", installedPrinter.ServerInfo.Name);
            return ValueTask.FromResult(new PrinterUninstallResult(ex.Message));
        }
    }

    /// <summary>
    /// Returns true only when the download and the import command both finish without throwing;
    /// every failure is logged and turned into false so callers can keep going.
    /// </summary>
    private async Task<bool> ImportPrinterSettings(string printerNameInOs, Guid driverId, string settingsUrl)
    {
        // Attempt download settings
        string? filePath = null;
        try
        {
            // Download settings file
            var filename = $"{driverId}.dat";
            var settingsUri = new Uri(settingsUrl);
            var downloadResult = await downloader.DownloadFileAsync(settingsUri, filename);
            // Assigned only after the download succeeds, so the finally block deletes only a file
            // that was actually downloaded.
            filePath = downloadResult.Path;

            // Import printer settings
            await WindowsCLIs.ExecuteCommand(WindowsCLIs.CreateImportSettingCommand(printerNameInOs, filePath));

            logger.LogInformation("Successfully imported settings for printer {PrinterName}", printerNameInOs);
            return true;
        }
        catch (ManagementException me)
        {
            var ex = new WmiException(me);
            logger.LogError(ex, "Failed to import printer settings");
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to import printer settings");
            return false;
        }
        finally
        {
            // If need be, delete settings file
            if (filePath != null)
                File.Delete(filePath);
        }
    }

    private static ManagementObject? FindPrinter(string printerName)
    {
        // Escapes the name for a double-quoted WQL string. Backslashes are doubled first so the
        // backslashes added for quotes are not doubled again; for example, a"b becomes a\"b.
        var escapedName = printerName?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var query = "SELECT * FROM Win32_Printer WHERE Name = \"" + escapedName + "\"";
        using var searcher = new ManagementObjectSearcher("root\\CIMV2", query);
        using var result = searcher.Get();
        using var enumerator = result.GetEnumerator();
        // Only the first match is returned and null when there is none; the searcher, collection
        // and enumerator are disposed here, while the returned object belongs to the caller.
        return enumerator.MoveNext()
            ? enumerator.Current as ManagementObject
            : null;
    }

    private ManagementObject CreatePrinter(string nameInOs, string portName, string driverName, ManagementClass printerClass, TaskCompletionSource taskSource)
    {
        var newPrinter = printerClass.CreateInstance();
        newPrinter["Name"] = nameInOs;
        newPrinter["Caption"] = nameInOs;
        // DeviceID is the key property of Win32_Printer, and DeletePrinter finds the printer again
        // by this same value.
        newPrinter["DeviceID"] = nameInOs;
        newPrinter["PortName"] = portName;
        newPrinter["DriverName"] = driverName;
        newPrinter["Network"] = false;
        newPrinter["Shared"] = false;
        newPrinter["Default"] = false;

        // Now we need to set it up to watch for events
        var watcher = new ManagementOperationObserver();
        // Register for the OnCompleted event so we know when our asynchronous put operation has finished
        watcher.Completed += (_, args) =>
        {
            var status = args.Status;
            if (status == ManagementStatus.NoError)
            {
                taskSource.SetResult();
            }
            else
            {
                var wmiException = new WmiException(status, args.StatusObject);
                taskSource.SetException(wmiException);
            }
        };

        // CreateOnly makes the put fail if a printer with this key already exists instead of
        // overwriting it.
        newPrinter.Put(watcher, new PutOptions { Type = PutType.CreateOnly });
        return newPrinter;
    }

    private static void DeletePrinter(string printerNameInOs)
    {
        // Construct a ManagementClass for the Win32_Printer WMI class.
        var printerClass = new ManagementClass("Win32_Printer");
        try
        {
            Console.WriteLine("Creating class instance");
            // Only the key is set on a fresh instance; Delete uses that key to remove the existing
            // printer with this DeviceID.
            using var printer = printerClass.CreateInstance();
            printer["DeviceID"] = printerNameInOs;
            printer.Delete();
        }
        catch (ManagementException me)
        {
            // Any other WMI error is rethrown to the uninstall method, which turns it into a
            // failure result.
            if (me.ErrorCode != ManagementStatus.NotFound)
                throw;
            // else: No Printer found. That's okay
        }
        finally
        {
            printerClass.Dispose();
        }
    }

    private static void SavePort(PrintSpooler spooler, string portName)
    {
        using var portClass = new ManagementClass("Win32_TCPIPPrinterPort");
        using var port = portClass.CreateInstance();
        port["Name"] = portName;
        port["HostAddress"] = "127.0.0.1";
        port["PortNumber"] = 515;
        port["Protocol"] = 2;
        port["SNMPCommunity"] = "public";
        port["SNMPEnabled"] = false;
        port["SNMPDevIndex"] = 1;
        // The spooler id is written as the port's queue name, so jobs sent through this port are
        // tagged with the spooler they belong to.
        port["Queue"] = spooler.Id;
        // UpdateOrCreate lets a reinstall overwrite a port of the same name that is already there
        // instead of failing.
        port.Put(new PutOptions { Type = PutType.UpdateOrCreate });
    }

    private static void DeletePort(string portName)
    {
        // Construct a ManagementClass for the Win32_TCPIPPrinterPort WMI class.
        var portClass = new ManagementClass("Win32_TCPIPPrinterPort");
        try
        {
            using var port = portClass.CreateInstance();
            // Name is the key of the port instance, so Delete removes the existing port with this
            // name.
            port["Name"] = portName;
            port.Delete();
        }
        catch (ManagementException me)
        {
            if (me.ErrorCode != ManagementStatus.NotFound)
                throw;
            // else: No Port found. That's okay
        }
        finally
        {
            portClass.Dispose();
        }
    }
}

/// <summary>
/// Exception describing a WMI failure by its status code and, if available, the error description.
/// </summary>
public sealed class WmiException : Exception
{
    /// <summary>
    /// Used by the asynchronous put completion, where only a status and an error object are
    /// available and there is no ManagementException to wrap.
    /// </summary>
    public WmiException(ManagementStatus status, ManagementBaseObject errorInformation)
        : base(FormatMessage(status, errorInformation))
    {
    }

    public WmiException(ManagementException innerException)
        : base(FormatMessage(innerException.ErrorCode, innerException.ErrorInformation), innerException)
    {
    }

    /// <summary>
    /// Builds text such as "WMI error - NotFound (0x000000FF) - description". A uint StatusCode is
    /// shown as eight hex digits, any other non-null value with its ToString, and the description
    /// is appended only when it is a string.
    /// </summary>
    private static string FormatMessage(ManagementStatus status, ManagementBaseObject? errorInformation)
    {
        // The builder starts on a 128-char stack buffer; the using declaration disposes it once
        // the string has been produced.
        using var builder = new ValueStringBuilder(stackalloc char[128]);
        builder.Append("WMI error - ");
        builder.Append(status.ToString());

        var properties = errorInformation?.Properties;
        if (properties != null)
        {
            var statusCode = properties["StatusCode"];
            if (statusCode != null)
            {
                var value = statusCode.Value;
                if (value != null)
                {
                    if (value is uint u)
                    {
                        builder.Append(" (0x");
                        builder.Append(u, "X8");
                    }
                    else
                    {
                        builder.Append(" (");
                        builder.Append(value.ToString());
                    }

                    builder.Append(')');
                }
            }

            var description = properties["Description"];
            if (description != null && description.Value is string descriptionText)
            {
                builder.Append(" - ");
                builder.Append(descriptionText);
            }
        }

        return builder.ToString();
    }
}

public readonly struct PrinterInstallResult
{
    /// <summary>
    /// The backing field is marshalled as a single byte.
    /// </summary>
    [field: MarshalAs(UnmanagedType.I1)]
    public bool IsSuccess { get; }

    public string? ErrorMessage { get; }

    public InstalledPrinterLocalInfo? Printer { get; }

    /// <summary>
    /// Failure results never carry a printer record.
    /// </summary>
    public PrinterInstallResult(string errorMessage)
    {
        Printer = null;
        IsSuccess = false;
        ErrorMessage = errorMessage;
    }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PrinterInstallResult(InstalledPrinterLocalInfo printer)
    {
        IsSuccess = true;
        // Success results use an empty message rather than null; a default instance of the struct
        // has IsSuccess false and a null message.
        ErrorMessage = "";
        Printer = printer;
    }
}
