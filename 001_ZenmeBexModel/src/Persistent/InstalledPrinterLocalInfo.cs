/*
 * Local side of an installed printer: driver, port, name in the OS, kind and configuration state.
 * Every member except PortName, IsConfigured and ConfiguredSettingsId is required. The full
 * constructor defaults the printer to not configured, with no settings id.
 */
namespace ZenmeBex.Model.Persistent;

using System.Diagnostics.CodeAnalysis;

public sealed class InstalledPrinterLocalInfo
{
	public required Guid DriverId { get; set; }
	public required string DriverName { get; set; }
	public string? PortName { get; set; }
	public required string NameInOs { get; set; }
	public required InstalledPrinterType Type { get; set; }
	public bool IsConfigured { get; set; }
	public string? ConfiguredSettingsId { get; set; }

	public InstalledPrinterLocalInfo()
	{
	}

	[SetsRequiredMembers]
	public InstalledPrinterLocalInfo(
		Guid driverId,
		string driverName,
		string? portName,
		string nameInOs,
		InstalledPrinterType type,
		bool isConfigured = false,
		string? configuredSettingsId = null)
	{
		DriverId = driverId;
		DriverName = driverName;
		PortName = portName;
		NameInOs = nameInOs;
		Type = type;
		IsConfigured = isConfigured;
		ConfiguredSettingsId = configuredSettingsId;
	}
}
