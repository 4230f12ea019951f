// Stand-in for the maker's SDK: a scan workflow, the cloud's route that scanned documents take.
namespace ZenmeBex.Sdk.Models;

public class ScanWorkflow
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
