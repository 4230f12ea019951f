/*
 * Maps one row of the SQLite table PersistentPrinter to an object. Each property is bound by its
 * attribute to a camel-case column, and Scope and Manufacturer are typed as enums.
 */
namespace ZenmeBex.Model.LegacyDb;

using SQLite;

/// <summary>
/// Queries must use PersistentPrinter, because the table name differs from the class name.
/// </summary>
[Table("PersistentPrinter")]
public class LegacyPrinterAggregate
{
	[Column("id")]
	public int Id { get; set; }

	[Column("name")]
	public string Name { get; set; } = null!;

	[Column("scope")]
	public Sdk.Enum.Scope Scope { get; set; }

	[Column("manufacturer")]
	public Sdk.Enum.Manufacturer Manufacturer { get; set; }

	[Column("address")]
	public string? Address { get; set; }

	[Column("directory")]
	public string? Directory { get; set; }

	[Column("setAsDefault")]
	public bool SetAsDefault { get; set; }

	[Column("driverId")]
	public string DriverId { get; set; } = null!;

	[Column("driverName")]
	public string DriverName { get; set; } = null!;

	[Column("portName")]
	public string? PortName { get; set; }

	[Column("isConfigured")]
	public bool IsConfigured { get; set; }
}
