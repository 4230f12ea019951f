/*
 * Maps PersistentPrinterDriver rows via sqlite-net, with Index as the auto-incremented primary key
 * rather than the text Id.
 */
namespace ZenmeBex.Model.LegacyDb;

using SQLite;

[Table("PersistentPrinterDriver")]
public class LegacyPrinterDriver
{
	[PrimaryKey]
	[AutoIncrement]
	[Column("index")]
	public int Index { get; set; }

	[Column("id")]
	public string Id { get; set; }

	[Column("name")]
	public string Name { get; set; }

	[Column("display_name")]
	public string DisplayName { get; set; }

	[Column("inf_file_name")]
	public string? InfFileName { get; set; }

	[Column("download_url")]
	public string? DownloadUrl { get; set; }

	[Column("settings_url")]
	public string? SettingsUrl { get; set; }

	[Column("base_uri")]
	public string? BaseUri { get; set; }

	public LegacyPrinterDriver()
	{
		// Starts the non-nullable text columns as empty strings rather than null.
		Id = Name = DisplayName = "";
	}
}
