namespace ZenmeBex.Print.Enums;

/// <summary>
/// Duplex choice of a print task; NotSelected leaves the printer's default.
/// </summary>
public enum SidesOption
{
    NotSelected,
    OneSided,
    TwoSidedLongEdge,
    TwoSidedShortEdge,
}

/// <summary>
/// Colour choice of a print task; NotSelected leaves the printer's default.
/// </summary>
public enum ColorOption
{
    NotSelected,
    Color,
    Monochrome,
}

public static class PrintOptionsExtensions
{
    public static string ToIpp(this SidesOption sides) => sides switch
    {
        SidesOption.OneSided => "one-sided",
        SidesOption.TwoSidedLongEdge => "two-sided-long-edge",
        SidesOption.TwoSidedShortEdge => "two-sided-short-edge",
        _ => string.Empty,
    };

    public static string ToIpp(this ColorOption color) => color switch
    {
        ColorOption.Color => "color",
        ColorOption.Monochrome => "monochrome",
        _ => string.Empty,
    };
}
