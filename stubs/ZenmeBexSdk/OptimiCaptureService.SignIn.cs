// Stand-in for the maker's SDK: the cloud's global address, which lists the data centres before
// anyone has signed in, and requests whose answer the sign-in reads whatever its status.
namespace ZenmeBex.Sdk;

public partial class OptimiCaptureService
{
    /// <summary>
    /// The cloud's global address: <c>ZENMEBEX_CLOUD_URL</c> in the environment, else the cloud
    /// stand-in's first data centre on this machine.
    /// </summary>
    public static Uri GlobalUri { get; } = new(Environment.GetEnvironmentVariable("ZENMEBEX_CLOUD_URL") is { Length: > 0 } url
        ? url.TrimEnd('/') + "/"
        : "https://localhost:5443/");

    /// <summary>
    /// Sends a request to a route of the cloud address, or of the global address when the service
    /// has none, signed when an authentication provider is set; the caller reads and disposes the
    /// response.
    /// </summary>
    internal async Task<HttpResponseMessage> SendUncheckedAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        using (request)
        {
            request.RequestUri = new Uri(BaseUri ?? GlobalUri, request.RequestUri!.OriginalString);
            if (AuthenticationProvider is not null)
                await AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);

            return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
