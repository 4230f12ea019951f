// Stand-in for the maker's SDK: signs each cloud request with the stored token.
namespace ZenmeBex.Sdk;

using System.Net.Http.Headers;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Sdk.Exc;

public interface IAuthenticationProvider
{
    Task AuthenticateRequestAsync(HttpRequestMessage request);
}

public class AuthenticationProvider : IAuthenticationProvider
{
    public AuthenticationProvider(OptimiCaptureClient client)
    {
    }

    public Task AuthenticateRequestAsync(HttpRequestMessage request)
    {
        var token = CredentialManager.Token ?? throw new ClientUnauthorizedException();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        return Task.CompletedTask;
    }
}
