// Stand-in for the maker's SDK: the HTTP connection to the cloud, JSON over its REST routes.
namespace ZenmeBex.Sdk;

using System.Net.Http.Json;
using System.Text.Json;
using ZenmeBex.Sdk.Exc;

public partial class OptimiCaptureService : IDisposable
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public OptimiCaptureService(IHttpClientFactory clientFactory, Uri baseUri)
    {
        _httpClient = clientFactory.CreateClient();
        BaseUri = baseUri;
    }

    public OptimiCaptureService(Uri? baseUri, IAuthenticationProvider? authenticationProvider = null)
    {
        _httpClient = new HttpClient();
        BaseUri = baseUri;
        AuthenticationProvider = authenticationProvider;
    }

    public Uri? BaseUri { get; }

    public IAuthenticationProvider? AuthenticationProvider { get; set; }

    internal async Task<T?> GetAsync<T>(string route, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, route), cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<TResponse?> PostAsync<TRequest, TResponse>(string route, TRequest body)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Post, route)
        {
            Content = JsonContent.Create(body, options: Json),
        }).ConfigureAwait(false);
        return response.Content.Headers.ContentLength == 0
            ? default
            : await response.Content.ReadFromJsonAsync<TResponse>(Json).ConfigureAwait(false);
    }

    internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        using (request)
        {
            request.RequestUri = new Uri(BaseUri ?? throw new InvalidOperationException("No cloud address"), request.RequestUri!.OriginalString);
            if (AuthenticationProvider is not null)
                await AuthenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);

            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                throw new ClientUnauthorizedException();
            }

            if (!response.IsSuccessStatusCode)
            {
                var message = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                response.Dispose();
                throw new HttpRequestException($"{(int)response.StatusCode} {message}", null, response.StatusCode);
            }

            return response;
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
