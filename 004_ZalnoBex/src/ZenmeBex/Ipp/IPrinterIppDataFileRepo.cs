using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Ipp;

/// <summary>
/// The IPP data files of the driverless printers, kept per cloud host.
/// </summary>
public interface IPrinterIppDataFileRepo
{
    /// <summary>The file is kept for this host and matches the cloud's checksum.</summary>
    ValueTask<bool> IsUpToDateAsync(string cloudHostname, IppDataFile dataFile);

    /// <summary>Keeps the downloaded file at <paramref name="tempPath"/> as this host's copy; the temporary file is moved.</summary>
    ValueTask SaveIppDataFileAsync(string cloudHostname, IppDataFile dataFile, string tempPath);
}
