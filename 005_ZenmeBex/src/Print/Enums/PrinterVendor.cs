namespace ZenmeBex.Print.Enums;

/// <summary>
/// The printer makers whose devices need special handling.
/// </summary>
public enum PrinterVendor
{
    NetworkDevice,
    Epson,
    Sharp,
    Ricoh,
    Kyocera,
}

internal static class PrinterVendorHelper
{
    /// <summary>
    /// Devices that serve IPPS on the HTTPS port instead of 631.
    /// </summary>
    public static bool UseHttpsPortForIpps(PrinterVendor vendor) => vendor == PrinterVendor.Epson;
}
