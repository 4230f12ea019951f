/*
 * Server-side printer fields, copied one by one from a PrintSpooler by the constructor or set by
 * initializer, where Id, Name, DestinationType and Manufacturer are required.
 */
namespace ZenmeBex.Model.Persistent;

using System.Diagnostics.CodeAnalysis;
using Sdk.Enum;
using Sdk.Models;

public sealed class InstalledPrinterServerInfo
{
	public required int Id { get; set; }
	public required string Name { get; set; }
	public required Scope DestinationType { get; set; }
	public string? Directory { get; set; }
	public bool SetAsDefault { get; set; }
	public string? Address { get; set; }
	public required Manufacturer Manufacturer { get; set; }

	public InstalledPrinterServerInfo()
	{
	}

	[SetsRequiredMembers]
	public InstalledPrinterServerInfo(PrintSpooler printer)
	{
		Id = printer.Id;
		Name = printer.Name;
		// The spooler's Scope is stored under the name DestinationType.
		DestinationType = printer.Scope;
		Directory = printer.Directory;
		SetAsDefault = printer.SetAsDefault;
		Address = printer.Address;
		Manufacturer = printer.Manufacturer;
	}
}
