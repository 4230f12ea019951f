/*
 * Flags for whether the driver, port and printer tables exist.
 */
namespace ZenmeBex.Model.LegacyDb;

using SQLite;

public class LegacyDatabaseInfo
{
	public bool DriverTableExists { get; set; }
	public bool PortTableExists { get; set; }
	public bool PrinterTableExists { get; set; }
}
