// Stand-in for the maker's SDK: signs a client's requests with a token that is not stored (yet).
namespace ZenmeBex.Sdk;

using System.Net.Http.Headers;
using ZenmeBex.Sdk.Models;

public class TemporaryAuthenticationProvider(OAuth2Token token) : IAuthenticationProvider
{
    public Task AuthenticateRequestAsync(HttpRequestMessage request)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        return Task.CompletedTask;
    }
}
