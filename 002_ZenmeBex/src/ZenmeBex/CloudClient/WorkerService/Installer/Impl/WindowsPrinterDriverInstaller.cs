/*
 * Installs a printer driver on Windows from a zipped package. It first checks that the driver
 * names an inf file, then downloads the zip through the injected downloader under a name built
 * from a timestamp and the driver id. It extracts the zip beside the download and confirms that
 * the inf path stays inside the extracted folder and exists. It then builds a command from that
 * path, runs it with a five-minute timeout and maps the exit code to success or a
 * ServiceException. The zip and the folder are removed by the cleaner afterwards unless the debug
 * settings ask to keep them.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Options;
using ZenmeBex.CloudClient.WorkerService.ConfigSections;
using ZenmeBex.Helper;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Exc;

namespace ZenmeBex.CloudClient.WorkerService.Installer.Impl;


[SupportedOSPlatform("Windows10.0.19041.0")]
internal class WindowsPrinterDriverInstaller : IPrinterDriverInstaller
{
    private readonly ICleaner _cleaner;
    private readonly IDownloader _downloader;
    private readonly AppDebugSettings _debugSettings;

    public WindowsPrinterDriverInstaller(
        ICleaner cleaner,
        IDownloader downloader,
        IOptions<AppDebugSettings> debugSettings)
    {
        this._cleaner = cleaner;
        this._downloader = downloader;
        // The settings are read once here, so this instance keeps the value it saw at
        // construction.
        this._debugSettings = debugSettings.Value;
    }


    public async Task Install(Driver printerDriver, CancellationToken cancellationToken = default)
    {
        // fail if no inf file is specified
        var infFileName = printerDriver.InfFileName;
        if (string.IsNullOrEmpty(infFileName))
        {
            throw new Exception("No inf file specified");
        }

        // download file
        var downloadFileName = $"{DateTime.Now:yyMMdd'-'HHmmss}_{printerDriver.Id}.zip";
        // The timestamp to the second plus the driver id keeps repeated downloads of the same
        // driver apart.
        var downloadResult =
            await _downloader.DownloadFileAsync(new Uri(printerDriver.DownloadUrl), downloadFileName, cancellationToken: cancellationToken);
        var downloadFile = downloadResult.Path;

        // extract zip file to download folder
        var driverFolder = downloadFile[..^".zip".Length];
        // The folder is the download path minus its last four characters, so C:\dl\x_7.zip becomes
        // C:\dl\x_7; this relies on the returned path ending in .zip.
        try
        {
            // Passing true lets extraction overwrite files already in a folder of that name.
            ZipFile.ExtractToDirectory(downloadFile, driverFolder, true);
            var infFilePath = Path.Join(driverFolder, infFileName);

            // inf file must be located inside the extracted driver package
            var driverRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(driverFolder)) +
                             Path.DirectorySeparatorChar;
            // The appended separator stops sibling folders from passing the prefix test: with root
            // C:\dl\x_7\, the path C:\dl\x_7b\a.inf is rejected, and so is a name like ..\a.inf.
            if (!Path.GetFullPath(infFilePath).StartsWith(driverRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new ServiceException(
                    $"Inf file {printerDriver.InfFileName} is not located inside the driver package");
            }

            // check if inf file exists
            if (!File.Exists(infFilePath))
            {
                throw new ServiceException(
                    $"Driver package does not contain inf file {printerDriver.InfFileName}");
            }

            // install printer driver
            var timeout = TimeSpan.FromMinutes(5);

            string installCommand;
            int result;
            try
            {
                // install driver
                installCommand = WindowsServiceCLIs.CreateUploadCommand(infFilePath);

                // The returned code is checked below, and a cancellation during execution is
                // reported as a timeout.
                result = await WindowsServiceCLIs.ExecuteAsync(installCommand, timeout);
            }
            catch (OperationCanceledException err)
            {
                // timeout
                throw new ServiceException("Driver installation aborted due to timeout", err);
            }

            // check result
            switch (result)
            {
                // These exit codes all count as success, and any other is turned into a
                // ServiceException with the system message for that code.
                case 0:
                case 259:
                case 1641:
                case 3010: // restart required
                    // everything good
                    break;
                default:
                {
                    var description = Marshal.GetPInvokeErrorMessage(result);
                    throw new ServiceException(
                        $"Driver installation failed with exit code {result} - {description}");
                }
            }
        }
        finally
        {
            // This runs after any success or failure past the download, but a failed download
            // throws before the try, so nothing is cleaned up then.
            if (!_debugSettings.KeepTemporaryDriverFiles)
            {
                // delete temporary files
                _cleaner.DeleteFile(downloadFile);
                _cleaner.DeleteDirectory(driverFolder);
            }
        }
    }
}
