/*
 * Maps InstalledPrinterType values to fixed text: a full name and a two-letter port abbreviation.
 */
namespace ZenmeBex.Model.Persistent;

public static class InstalledPrinterTypeExtensions
{
	public static string SerializeAsString(this InstalledPrinterType type)
	{
		// In both methods, any value other than the two known ones, such as a cast integer, throws
		// ArgumentException.
		return type switch
		{
			InstalledPrinterType.VirtualSpooler => "VirtualSpooler",
			InstalledPrinterType.NetworkDevice => "NetworkDevice",
			_ => throw new ArgumentException(@"Invalid enum value", nameof(type)),
		};
	}

	public static string AsPortAbbreviation(this InstalledPrinterType type)
	{
		return type switch
		{
			InstalledPrinterType.VirtualSpooler => "VS",
			InstalledPrinterType.NetworkDevice => "ND",
			_ => throw new ArgumentException(@"Invalid enum value", nameof(type)),
		};
	}
}
