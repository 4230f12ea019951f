/*
 * Lists the two kinds of installed printer: a virtual spooler or a network device.
 */
namespace ZenmeBex.Model.Persistent;

public enum InstalledPrinterType
{
	/// <summary>
	/// Being first, this member is the enum's default (zero) value.
	/// </summary>
	VirtualSpooler,
	NetworkDevice,
}
