using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Exc;

namespace ZenmeBex.Ipp;

/// <summary>
/// Keeps each IPP data file as <c>{host}/{file id}/{file name}</c> under
/// <see cref="IAppFolderSupplier.IppDataFilesPath"/>.
/// </summary>
public sealed class PrinterIppDataFileRepo : IPrinterIppDataFileRepo
{
    private readonly IAppFolderSupplier _folderSupplier;
    private readonly ILogger<PrinterIppDataFileRepo> _logger;

    public PrinterIppDataFileRepo(IAppFolderSupplier folderSupplier, ILogger<PrinterIppDataFileRepo> logger)
    {
        _folderSupplier = folderSupplier;
        _logger = logger;
    }

    public async ValueTask<bool> IsUpToDateAsync(string cloudHostname, IppDataFile dataFile)
    {
        var path = GetPath(cloudHostname, dataFile);
        if (!File.Exists(path))
        {
            return false;
        }

        // Without a checksum from the cloud, the kept file is taken as it is.
        return dataFile.Checksum is null || await MatchesChecksumAsync(path, dataFile.Checksum).ConfigureAwait(false);
    }

    public async ValueTask SaveIppDataFileAsync(string cloudHostname, IppDataFile dataFile, string tempPath)
    {
        if (dataFile.Checksum is not null && !await MatchesChecksumAsync(tempPath, dataFile.Checksum).ConfigureAwait(false))
        {
            File.Delete(tempPath);
            throw new ServiceException($"IPP data file {dataFile.Name} does not match its checksum");
        }

        var path = GetPath(cloudHostname, dataFile);
        var directory = Path.GetDirectoryName(path)!;
        // A file of an older name is replaced, so the folder of a file id holds one file.
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }

        Directory.CreateDirectory(directory);
        File.Move(tempPath, path, overwrite: true);
        _logger.LogInformation("Saved IPP data file ({FileId}) {FileName} for {CloudHostname}", dataFile.Id, dataFile.Name, cloudHostname);
    }

    /// <summary>Host and file name are reduced to their last part, so no name leaves the folder.</summary>
    private string GetPath(string cloudHostname, IppDataFile dataFile)
    {
        var fileName = Path.GetFileName(dataFile.Name);
        return Path.Join(_folderSupplier.IppDataFilesPath, Path.GetFileName(cloudHostname),
            dataFile.Id.ToString(CultureInfo.InvariantCulture), string.IsNullOrEmpty(fileName) ? "ipp-data" : fileName);
    }

    private static async ValueTask<bool> MatchesChecksumAsync(string path, string checksum)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream).ConfigureAwait(false);
        return string.Equals(Convert.ToHexString(hash), checksum, StringComparison.OrdinalIgnoreCase);
    }
}
