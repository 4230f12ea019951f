using ZenmeBex.Ipp;

namespace ZenmeBex.Print.Entities;

/// <summary>
/// The attributes a printer answered to Get-Printer-Attributes. Empty stands for a printer that
/// did not answer, Error for one that refused the request.
/// </summary>
internal sealed class PrinterCapabilities
{
    public static PrinterCapabilities Empty { get; } = new(new IppData());
    public static PrinterCapabilities Error { get; } = new(new IppData());

    public IppData Attributes { get; }

    public PrinterCapabilities(IppData attributes)
    {
        Attributes = attributes;
    }
}
