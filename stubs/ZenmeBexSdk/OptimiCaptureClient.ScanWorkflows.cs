// Stand-in for the maker's SDK: the cloud client's scan-workflow routes.
namespace ZenmeBex.Sdk;

using ZenmeBex.Sdk.Api;

public partial class OptimiCaptureClient
{
    public ScanWorkflowsApi ScanWorkflows => new(Service);
}
