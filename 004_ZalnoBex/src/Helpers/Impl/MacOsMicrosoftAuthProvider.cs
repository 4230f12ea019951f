/*
 * Signs a user in with Microsoft through the OAuth2 authorization code flow with PKCE, then uses
 * the resulting access token to sign in to the application's servers. ExecuteAuthAsync builds the
 * authorize URL, opens it through the injected authenticator and checks the returned state.
 * RedeemAuthCodeAsync exchanges the code and the matching verifier for tokens, and
 * GetUsernameAsync reads the user principal name from Microsoft Graph. The username and access
 * token then go to the discovery client. Error answers pass through HandleErrorResponse, which
 * logs them and returns a failure; user denial and task cancellation become a canceled result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Authentication;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Helpers.Impl;

internal sealed class MacOsMicrosoftAuthProvider : IExternalAuthProvider
{

    /// <summary>
    /// Registered public Microsoft OAuth2 client ID for this application.
    /// </summary>
    private const string ClientId = "YOUR_MICROSOFT_CLIENT_ID";

    /// <summary>
    /// The same URI is percent-encoded into the authorize URL, used as the callback the
    /// authenticator waits for, and sent unencoded in the token request, so all three uses must
    /// stay identical.
    /// </summary>
    private const string RedirectUriString = "com.zenmebex.zalnobex://MsAuth";

    private readonly ILogger<MacOsMicrosoftAuthProvider> _logger;
    private readonly ICustomWebAuthenticator _authenticator;
    private readonly IExternalAuthDiscoveryClient _discoveryClient;
    private readonly IHttpClientFactory _httpClientFactory;

    public MacOsMicrosoftAuthProvider(ILogger<MacOsMicrosoftAuthProvider> logger, ICustomWebAuthenticator authenticator, IExternalAuthDiscoveryClient discoveryClient, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _authenticator = authenticator;
        _discoveryClient = discoveryClient;
        _httpClientFactory = httpClientFactory;
    }

    public bool BlocksUI => false;

    public bool ForceServerSelection => false;

    public string IconPath => "microsoft.png";

    public string LabelText => "Sign in with Microsoft";

    /// <summary>
    /// Outcomes are checked in order: a state mismatch fails, a code is redeemed, access_denied
    /// counts as a cancel, and anything else fails with the returned error.
    /// </summary>
    public async Task<ExternalAuthResult> ExecuteAuthAsync(List<ServerLocation> targetServerLocations,
        string? loginHint, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Login started.");

        try
        {

            // UrlEncode escapes ':' and '/', so the redirect stays a single query value, with
            // "://" becoming "%3a%2f%2f".
            var encodedRedirect = HttpUtility.UrlEncode(RedirectUriString);
            // The state ties the answer to this request; with PKCE (S256) only the holder of the
            // verifier can redeem the code.
            var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            // Only the challenge goes into the URL; the verifier stays in this call and is passed
            // to RedeemAuthCodeAsync for the token request.
            var (codeVerifier, codeChallenge) = OidcCodeFlow.NewPkce();
            // The state is 16 random bytes as 32 hex characters and needs no escaping; the space
            // between the scopes is pre-encoded as %20.
            var requestUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize" +
                $"?client_id={ClientId}" +
                $"&response_type=code" +
                $"&redirect_uri={encodedRedirect}" +
                $"&response_mode=query" +
                $"&scope=openid%20User.Read" +
                $"&state={state}" +
                $"&code_challenge={codeChallenge}" +
                $"&code_challenge_method=S256";

            // CallbackUrl tells the authenticator which redirect ends the browser session; the
            // properties it returns come from that redirect's query string because response_mode
            // is query.
            var webAuthenticatorOptions = new WebAuthenticatorOptions
            {
                Url = new Uri(requestUrl),
                CallbackUrl = new Uri(RedirectUriString)
            };

            var result = await _authenticator.AuthenticateAsync(webAuthenticatorOptions, cancellationToken).ConfigureAwait(false);
            var responseProperties = result.Properties;
            // A redirect without a state yields null, which also fails this comparison, so it is
            // rejected before any code is read.
            if (responseProperties.GetValueOrDefault("state") != state)
            {
                return HandleErrorResponse("invalid_state", "The answer does not belong to this sign-in");
            }

            // try to read the authCode
            if (responseProperties.GetValueOrDefault("code") is { } authCode)
            {
                return await RedeemAuthCodeAsync(targetServerLocations, authCode, codeVerifier, progress, cancellationToken).ConfigureAwait(false);
            }

            var error = responseProperties.GetValueOrDefault("error");
            // A denied consent is reported as a cancel, without logging an error.
            if (error == "access_denied")
            {
                return ExternalAuthResult.Canceled();
            }

            _logger.LogDebug("Response properties: {@Properties}", responseProperties);

            // there is no authCode in the response, check for an error description
            var errorDesc = responseProperties.GetValueOrDefault("error_description");

            // The error may be null here; HandleErrorResponse turns it into the text "null".
            return HandleErrorResponse(error, errorDesc);
        }
        catch (TaskCanceledException)
        {
            // Only TaskCanceledException is mapped to a cancel, whether it comes from the browser
            // step or the HTTP calls.
            return ExternalAuthResult.Canceled();
        }
    }

    private async Task<ExternalAuthResult> RedeemAuthCodeAsync(List<ServerLocation> targetServerLocations, string authCode, string codeVerifier, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken)
    {
        // prepare a request to retrieve the id_token
        using var requestBody = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("client_id", ClientId),
            new KeyValuePair<string, string>("grant_type", "authorization_code"),
            new KeyValuePair<string, string>("redirect_uri", RedirectUriString),
            new KeyValuePair<string, string>("scope", "openid User.Read"),
            new KeyValuePair<string, string>("code", authCode),
            new KeyValuePair<string, string>("code_verifier", codeVerifier)
        ]);

        // The client is disposed when this method returns, and GetUsernameAsync reuses it, so that
        // call has to finish inside this method.
        using var client = _httpClientFactory.CreateClient();

        using var response = await client.PostAsync("https://login.microsoftonline.com/common/oauth2/v2.0/token", requestBody, cancellationToken).ConfigureAwait(false);

        // check if the response contains JSON content
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
        {
            // MediaType excludes parameters, so "application/json; charset=utf-8" passes; a body
            // of any other type ends as a failure with error "null".
            return HandleErrorResponse(null, null);
        }

        // read the body content from the response
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        // deserialize the token from the response
        var responseObj = await JsonSerializer.DeserializeAsync<TokenEndpointResponse>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        // A JSON body of the literal null deserializes to null.
        if (responseObj == null)
        {
            return HandleErrorResponse(null, null);
        }

        // The body is parsed before the status check so that a 400 answer still provides its error
        // fields.
        if (response.IsSuccessStatusCode)
        {
            // The access token is sent to Graph as a bearer token to read the user principal name.
            var username = await GetUsernameAsync(client, responseObj.AccessToken, cancellationToken).ConfigureAwait(false);

            if (string.IsNullOrEmpty(username))
            {
                _logger.LogError("Failed to fetch user info");
                return ExternalAuthResult.Failure("Failed to fetch user info");
            }

            _logger.LogDebug("Detected signed-in user {UserName}", username);

            // signal that we are authenticated with the external provider
            progress.Report(ExternalAuthPhase.ServerSignIn);

            // The discovery client's result is returned unchanged, with "microsoft" as the
            // provider name and the access token as proof.
            return await _discoveryClient.SignInExternalAsync(targetServerLocations, username, "microsoft",
                responseObj.AccessToken).ConfigureAwait(false);
        }

        // invalid status code (may be 400 with error description, still a valid response)
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            // A 400 from the token endpoint carries error and error_description, which are passed
            // on for logging.
            return HandleErrorResponse(responseObj.Error, responseObj.ErrorDescription);
        }

        _logger.LogError("An unexpected error occurred during Microsoft authorization - " +
                                "server responded with status code {StatusInt} ({StatusStr})",
                                (int)response.StatusCode, response.ReasonPhrase);
        return ExternalAuthResult.Failure("An unexpected error occurred - invalid status code");
    }

    /// <summary>
    /// Only the error code reaches the returned message; the description is logged. With error null
    /// and no description, the result is "An unexpected error occurred - null".
    /// </summary>
    private ExternalAuthResult HandleErrorResponse(string? error, string? errorDesc)
    {
        error ??= "null";

        if (string.IsNullOrEmpty(errorDesc))
        {
            _logger.LogError("An unexpected error occurred during Microsoft authorization - {Error}", error);
        }
        else
        {
            _logger.LogError("An unexpected error occurred during Microsoft authorization - {Error} - {ErrorDescription}", error, errorDesc);
        }

        return ExternalAuthResult.Failure("An unexpected error occurred - " + error);
    }

    /// <summary>
    /// Returns the user principal name, or null when the status is not a success or the property is
    /// absent; $select limits the Graph answer to that one field.
    /// </summary>
    private async Task<string?> GetUsernameAsync(HttpClient client, string accessToken, CancellationToken cancellationToken)
    {
        // create a request message with the Authorization header
        using var message = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=userPrincipalName");
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);

        // 200 OK response if the JWT token was valid
        if (response.IsSuccessStatusCode)
        {
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            // deserialize the token from the response
            var responseObj = await JsonSerializer.DeserializeAsync<AccountInfoResponse>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            var upn = responseObj?.UserPrincipalName;
            if (upn is not null)
                return upn;
        }

        // The body is read for logging only when debug logging is enabled.
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogDebug("Responses data: {Response}", content);
        }

        return null;
    }

    /// <summary>
    /// JsonPropertyName maps the endpoint's snake_case fields; other fields in the response, such
    /// as an id_token, are ignored.
    /// </summary>
    public sealed class TokenEndpointResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        /// <summary>
        /// Error code in the case an error occurred while fetching the id_token.
        /// </summary>
        [JsonPropertyName("error")]
        public string? Error { get; set; }

        /// <summary>
        /// Detailed, dev-facing error message in the case an error occurred while fetching the id_token.
        /// </summary>
        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }
    }

    /// <summary>
    /// Holds only the one Graph property requested through $select.
    /// </summary>
    public sealed class AccountInfoResponse
    {
        [JsonPropertyName("userPrincipalName")]
        public string? UserPrincipalName { get; set; }
    }

}
