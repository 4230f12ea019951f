using System.Collections.Generic;
using System.Threading.Tasks;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.Ipp;

/// <summary>
/// The printers that the local IPP server serves, by cloud printer id.
/// </summary>
public interface IIppPrinterCache
{
    /// <summary>Serves an installed printer.</summary>
    void AddPrinter(string cloudHostname, string nameInOs, InstalledPrinterServerInfo serverInfo);

    /// <summary>Serves a printer while it is being installed, before it is kept.</summary>
    void AddTemporaryPrinter(string cloudHostname, string nameInOs, InstalledPrinterServerInfo serverInfo);

    ValueTask<IppCachedPrinter?> GetPrinterAsync(int printerId);
}

/// <summary>A printer that the local IPP server serves.</summary>
public sealed class IppCachedPrinter(string cloudHostname, string nameInOs, InstalledPrinterServerInfo serverInfo, IIppPrinterDevice printerDevice)
{
    public string CloudHostname { get; } = cloudHostname;
    public string NameInOs { get; } = nameInOs;
    public InstalledPrinterServerInfo ServerInfo { get; } = serverInfo;
    public IIppPrinterDevice PrinterDevice { get; } = printerDevice;
}

/// <summary>The printer's own IPP description.</summary>
public interface IIppPrinterDevice
{
    Task<IppPrinterAttributes?> GetAttributesAsync(IEnumerable<string> requestedAttributes);
}

public sealed record IppPrinterAttributes(List<Print.Ipp.Protocol.IppHeader> Headers);
