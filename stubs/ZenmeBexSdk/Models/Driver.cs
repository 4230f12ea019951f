// Stand-in for the maker's SDK: a printer driver as the cloud lists it.
namespace ZenmeBex.Sdk.Models;

public class Driver
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? InfFileName { get; set; }
    public string? DownloadUrl { get; set; }
    public string? SettingsUrl { get; set; }
    public string? SettingsId { get; set; }
    public string? SettingsFileName { get; set; }
}
