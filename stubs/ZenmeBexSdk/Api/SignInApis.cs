// Stand-in for the maker's SDK: the cloud's sign-in routes (data centres, e-mail sign-in, OAuth 2
// token and authorize endpoints).
namespace ZenmeBex.Sdk.Api;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ZenmeBex.Models;
using ZenmeBex.Sdk.Exc;
using ZenmeBex.Sdk.Models;

public class RegionsApi(OptimiCaptureService service)
{
    /// <summary>The cloud's data centres; answered without sign-in.</summary>
    public async Task<List<ServerLocation>> ListAsync()
    {
        using var response = await service.SendUncheckedAsync(new HttpRequestMessage(HttpMethod.Get, "api/regions")).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<ServerLocation>>(OptimiCaptureService.Json).ConfigureAwait(false) ?? [];
    }
}

public class EmailAuthApi(OptimiCaptureService service)
{
    /// <summary>
    /// Starts an e-mail sign-in: the cloud says whether it knows the user and, when it does, sends
    /// them a code of the length it answers.
    /// </summary>
    public async Task<EmailAuthResult> EmailAuth(EmailAuthRequest request)
        => await service.PostAsync<EmailAuthRequest, EmailAuthResult>("api/oauth2/email-auth", request).ConfigureAwait(false)
           ?? throw new InvalidOperationException("The cloud did not answer the e-mail sign-in");
}

public class OAuth2ApiEndpoint(OptimiCaptureService service)
{
    private const string TokenRoute = "oauth2/token";

    /// <summary>The cloud's sign-in page, which sends the browser back to <paramref name="redirectUri"/> with a code.</summary>
    public Uri GetAuthorizeUri(string redirectUri, AuthorizeEndpointParameters parameters)
    {
        var query = new List<string> { "response_type=code", "redirect_uri=" + Uri.EscapeDataString(redirectUri) };
        if (parameters.ForceAuth)
            query.Add("prompt=login");
        if (!string.IsNullOrEmpty(parameters.LoginHint))
            query.Add("login_hint=" + Uri.EscapeDataString(parameters.LoginHint));
        return new Uri(service.BaseUri ?? OptimiCaptureService.GlobalUri, "oauth2/authorize?" + string.Join('&', query));
    }

    /// <summary>The token for the code the cloud sent to the user's e-mail.</summary>
    public Task<OAuth2Token> AuthenticateAsync(EmailAuthRequest request, EmailAuthResult emailAuth, string code)
        => RequestTokenAsync(request, new()
        {
            ["grant_type"] = "email_code",
            ["auth_id"] = emailAuth.AuthId,
            ["email"] = request.Email,
            ["code"] = code,
        });

    /// <summary>The token for the code the authorize page handed to <paramref name="redirectUri"/>.</summary>
    public Task<OAuth2Token> AuthenticateAsync(EmailAuthRequest request, string authCode, string redirectUri)
        => RequestTokenAsync(request, new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = authCode,
            ["redirect_uri"] = redirectUri,
        });

    /// <summary>The token for a user whom an identity provider (<paramref name="provider"/>) signed in.</summary>
    public Task<OAuth2Token> AuthenticateExternalAsync(EmailAuthRequest request, string provider, string token)
        => RequestTokenAsync(request, new()
        {
            ["grant_type"] = "external",
            ["provider"] = provider,
            ["token"] = token,
        });

    /// <summary>
    /// Posts the grant with the device's details; a refusal comes back as <see cref="OAuth2Exception"/>,
    /// a 401 as <see cref="ClientUnauthorizedException"/>.
    /// </summary>
    private async Task<OAuth2Token> RequestTokenAsync(EmailAuthRequest request, Dictionary<string, string> form)
    {
        form["device_id"] = request.DeviceIdentifier;
        form["device_name"] = request.DeviceName;
        form["os"] = request.OperatingSystem;
        form["app_version"] = request.AppVersion;
        using var response = await service.SendUncheckedAsync(new HttpRequestMessage(HttpMethod.Post, TokenRoute)
        {
            Content = new FormUrlEncodedContent(form),
        }).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new ClientUnauthorizedException();
        if (response.StatusCode == HttpStatusCode.BadRequest
            && await response.Content.ReadFromJsonAsync<OAuth2ErrorResponse>().ConfigureAwait(false) is { Error: { } error } refusal)
            throw new OAuth2Exception(error, refusal.ErrorDescription);
        response.EnsureSuccessStatusCode();

        var token = await response.Content.ReadFromJsonAsync<TokenResponse>().ConfigureAwait(false)
                    ?? throw new OAuth2Exception("invalid_response", "The cloud sent no token");
        return new OAuth2Token
        {
            AccessToken = token.AccessToken ?? "",
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn),
        };
    }

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("expires_in")]
        public long ExpiresIn { get; set; }
    }
}
