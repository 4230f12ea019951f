// Stand-in for the maker's SDK: a print spooler (printer) as the cloud lists it.
namespace ZenmeBex.Sdk.Models;

using ZenmeBex.Sdk.Enum;

public partial class PrintSpooler
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public Scope Scope { get; set; }
    public Manufacturer Manufacturer { get; set; }
    public string? Address { get; set; }
    public string? Directory { get; set; }
    public bool SetAsDefault { get; set; }
    public bool IsDriverless { get; set; }
    public Driver? Driver { get; set; }
}
