// Stand-in for the maker's SDK: the cloud's accounting route, which keeps the page counts of a job.
namespace ZenmeBex.Sdk.Api;

using ZenmeBex.Models;

public class AccountingApi(OptimiCaptureService service)
{
    public Task UploadAccountingEntry(MobileAccountingRequest request)
        => service.PostAsync<MobileAccountingRequest, object>("mobile/Accounting", request);
}
