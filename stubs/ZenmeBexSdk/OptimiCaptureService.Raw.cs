// Stand-in for the maker's SDK: a cloud route read as it answers, for callers that look at the
// status themselves.
namespace ZenmeBex.Sdk;

public partial class OptimiCaptureService
{
    /// <summary>
    /// GET on a cloud route (relative to the cloud address), signed when an authentication
    /// provider is set. The response comes back whatever its status; the caller disposes it.
    /// </summary>
    public async Task<HttpResponseMessage> GetAsync(string route)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get,
            new Uri(BaseUri ?? throw new InvalidOperationException("No cloud address"), route));
        if (AuthenticationProvider is not null)
            await AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);

        return await _httpClient.SendAsync(request).ConfigureAwait(false);
    }
}
