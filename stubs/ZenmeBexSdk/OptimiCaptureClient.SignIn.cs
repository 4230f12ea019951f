// Stand-in for the maker's SDK: the cloud client's sign-in routes.
namespace ZenmeBex.Sdk;

using ZenmeBex.Sdk.Api;

public partial class OptimiCaptureClient
{
    public RegionsApi Regions => new(Service);

    public EmailAuthApi EmailAuth => new(Service);

    public OAuth2ApiEndpoint OAuth2 => new(Service);
}
