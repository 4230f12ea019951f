// Stand-in for the maker's SDK: the accounting entry of one print job, as the cloud takes it.
namespace ZenmeBex.Models;

/// <summary>The pages and sheets of one job, split into normal and large pages.</summary>
public class MobileAccountingEntry
{
    public string? Title { get; set; }
    public DateTimeOffset Date { get; set; }
    public int NormalBlackWhite { get; set; }
    public int NormalColor { get; set; }
    public int NormalSheets { get; set; }
    public int LargeBlackWhite { get; set; }
    public int LargeColor { get; set; }
    public int LargeSheets { get; set; }
}

/// <summary>An accounting entry for the print spooler (device) it was printed to.</summary>
public class MobileAccountingRequest
{
    public int DeviceId { get; set; }
    public MobileAccountingEntry? JobInfo { get; set; }
}
