/*
 * Keeps the spooler-side details of a printer together with its local install details and,
 * optionally, the cloud host it came from. VersionEquals checks whether a spooler entry still
 * matches both parts.
 */
namespace ZenmeBex.Model.Persistent;

using System.Diagnostics.CodeAnalysis;
using Sdk.Models;

public sealed class InstalledPrinter
{
	public required InstalledPrinterServerInfo ServerInfo { get; set; }
	public required InstalledPrinterLocalInfo LocalInfo { get; set; }

	/// <summary>
	/// Host name of the cloud that the printer comes from.
	/// </summary>
	public string? CloudHostname { get; set; }

	/// <summary>
	/// Both ServerInfo and LocalInfo are required, so callers of this constructor must set them in
	/// an object initializer.
	/// </summary>
	public InstalledPrinter()
	{
	}

	[SetsRequiredMembers]
	public InstalledPrinter(InstalledPrinterServerInfo serverInfo, InstalledPrinterLocalInfo localInfo)
	{
		ServerInfo = serverInfo;
		LocalInfo = localInfo;
	}

	[SetsRequiredMembers]
	public InstalledPrinter(string cloudHostname, InstalledPrinterServerInfo serverInfo, InstalledPrinterLocalInfo localInfo)
		: this(serverInfo, localInfo)
	{
		CloudHostname = cloudHostname;
	}

	/// <summary>
	/// Builds ServerInfo from the spooler entry and leaves CloudHostname null.
	/// </summary>
	[SetsRequiredMembers]
	public InstalledPrinter(PrintSpooler printer, InstalledPrinterLocalInfo localInfo)
	{
		ServerInfo = new InstalledPrinterServerInfo(printer);
		LocalInfo = localInfo;
	}

	/// <summary>
	/// Five fields are checked against ServerInfo, with Scope compared to DestinationType, and the
	/// driver id is checked against LocalInfo. A single mismatch, such as a new driver id, returns
	/// false.
	/// </summary>
	public bool VersionEquals(PrintSpooler printer)
	{
		return printer.Name == ServerInfo.Name
		       && printer.Address == ServerInfo.Address
		       && printer.SetAsDefault == ServerInfo.SetAsDefault
		       && printer.Scope == ServerInfo.DestinationType
		       && printer.Directory == ServerInfo.Directory
		       && printer.Driver.Id == LocalInfo.DriverId;
	}

	/// <summary>
	/// Local info comes first here, which is the reverse of the constructor's argument order.
	/// </summary>
	public void Deconstruct(out InstalledPrinterLocalInfo localInfo, out InstalledPrinterServerInfo serverInfo)
	{
		localInfo = LocalInfo;
		serverInfo = ServerInfo;
	}
}
