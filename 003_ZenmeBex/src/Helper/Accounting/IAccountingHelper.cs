using ZenmeBex.PrinterManagement;

namespace ZenmeBex.Helper.Accounting;

/// <summary>Records the pages of a printed job with the cloud's accounting.</summary>
public interface IAccountingHelper
{
    Task HandleAccountingAsync(FileUploadInfo file);
}
