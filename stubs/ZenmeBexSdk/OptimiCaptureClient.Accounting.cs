// Stand-in for the maker's SDK: the cloud client's accounting routes.
namespace ZenmeBex.Sdk;

using ZenmeBex.Sdk.Api;

public partial class OptimiCaptureClient
{
    public AccountingApi Accounting => new(Service);
}
