// Stand-in for the maker's SDK: the cloud client, one property per group of routes.
namespace ZenmeBex.Sdk;

using ZenmeBex.Sdk.Api;

public partial class OptimiCaptureClient : IDisposable
{
    public OptimiCaptureClient(OptimiCaptureService service)
    {
        Service = service;
        PersonalDestToken = new PersonalDestTokenApi(service);
        UserInfo = new UserInfoApi(service);
        PrintSpooler = new PrintSpoolerApi(service);
        ClientVersion = new ClientVersionApi(service);
    }

    public OptimiCaptureClient(Uri? baseUri, IAuthenticationProvider? authenticationProvider = null)
        : this(new OptimiCaptureService(baseUri, authenticationProvider))
    {
    }

    public OptimiCaptureService Service { get; }

    public IAuthenticationProvider? AuthenticationProvider
    {
        get => Service.AuthenticationProvider;
        set => Service.AuthenticationProvider = value;
    }

    public PersonalDestTokenApi PersonalDestToken { get; }

    public UserInfoApi UserInfo { get; }

    public PrintSpoolerApi PrintSpooler { get; }

    public ClientVersionApi ClientVersion { get; }

    public void Dispose() => Service.Dispose();
}
