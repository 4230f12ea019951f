using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Authentication;
using ZenmeBex.ConfigSections;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Helpers.Impl;

/// <summary>
/// The authorization code flow of an OpenID Connect provider: its authorize page, opened in the
/// browser, signs the user in and sends the browser back to the app's callback address with a
/// code, which the provider's token endpoint trades for the user's tokens.
/// </summary>
internal static class OidcCodeFlow
{
    /// <summary>
    /// Errors of a sign-in without the user (<c>prompt=none</c>) that the user can mend by signing
    /// in themselves.
    /// </summary>
    private static readonly HashSet<string> InteractionErrors = ["login_required", "interaction_required", "consent_required", "account_selection_required"];

    /// <summary>
    /// A PKCE (S256) pair: the challenge goes with the authorize request, and only the holder of the
    /// verifier can redeem the code that comes back.
    /// </summary>
    public static (string Verifier, string Challenge) NewPkce()
    {
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        return (verifier, Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
    }

    /// <summary>
    /// Runs the flow; a refusal comes back in <see cref="OidcSignIn.Error" />, a closed browser or a
    /// cancel as <see cref="TaskCanceledException" />.
    /// </summary>
    public static async Task<OidcSignIn> SignInAsync(
        ICustomWebAuthenticator authenticator,
        HttpClient httpClient,
        OAuthProviderConfigSection settings,
        string redirectUri,
        string scope,
        string? loginHint,
        string prompt,
        CancellationToken cancellationToken)
    {
        // The state ties the answer to this request, so an answer meant for another sign-in is refused.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var (codeVerifier, codeChallenge) = NewPkce();
        var query = new StringBuilder()
            .Append("client_id=").Append(Uri.EscapeDataString(settings.ClientId!))
            .Append("&response_type=code")
            .Append("&redirect_uri=").Append(Uri.EscapeDataString(redirectUri))
            .Append("&response_mode=query")
            .Append("&scope=").Append(Uri.EscapeDataString(scope))
            .Append("&state=").Append(state)
            .Append("&code_challenge=").Append(codeChallenge)
            .Append("&code_challenge_method=S256")
            .Append("&prompt=").Append(prompt);
        if (!string.IsNullOrEmpty(loginHint))
        {
            query.Append("&login_hint=").Append(Uri.EscapeDataString(loginHint));
        }

        var authorizeUri = new UriBuilder(settings.AuthorizeUri!) { Query = query.ToString() }.Uri;
        var result = await authenticator.AuthenticateAsync(new WebAuthenticatorOptions
        {
            Url = authorizeUri,
            CallbackUrl = new Uri(redirectUri)
        }, cancellationToken).ConfigureAwait(false);

        var properties = result.Properties;
        if (properties.GetValueOrDefault("state") != state)
        {
            return OidcSignIn.Refused("invalid_state", "The answer does not belong to this sign-in");
        }

        if (properties.GetValueOrDefault("code") is not { } code)
        {
            return OidcSignIn.Refused(properties.GetValueOrDefault("error"), properties.GetValueOrDefault("error_description"));
        }

        using var requestBody = new FormUrlEncodedContent(
        [
            new KeyValuePair<string, string>("client_id", settings.ClientId!),
            new KeyValuePair<string, string>("grant_type", "authorization_code"),
            new KeyValuePair<string, string>("redirect_uri", redirectUri),
            new KeyValuePair<string, string>("scope", scope),
            new KeyValuePair<string, string>("code", code),
            new KeyValuePair<string, string>("code_verifier", codeVerifier)
        ]);
        using var response = await httpClient.PostAsync(settings.TokenUri, requestBody, cancellationToken).ConfigureAwait(false);

        // An error response (400) also carries its fields in JSON.
        if (response.Content.Headers.ContentType?.MediaType != "application/json"
            || await response.Content.ReadFromJsonAsync<TokenEndpointResponse>(cancellationToken).ConfigureAwait(false) is not { } tokens)
        {
            return OidcSignIn.Refused("invalid_response", $"The token endpoint answered {(int)response.StatusCode} ({response.ReasonPhrase})");
        }

        return response.IsSuccessStatusCode && tokens.AccessToken is not null
            ? new OidcSignIn(tokens, null, null)
            : OidcSignIn.Refused(tokens.Error ?? "invalid_status", tokens.ErrorDescription);
    }

    /// <summary>
    /// A claim of the ID token. The token came straight from the provider's token endpoint over
    /// HTTPS, so its payload is read without checking the signature.
    /// </summary>
    public static string? ReadIdTokenClaim(string? idToken, string claim)
    {
        var parts = idToken?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            return document.RootElement.TryGetProperty(claim, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ends a provider's sign-in: a refusal becomes the result (the user declining is a
    /// cancellation); else the user that the ID token's claim names signs in to the service with the
    /// provider's token.
    /// </summary>
    public static async Task<ExternalAuthResult> CompleteAsync(OidcSignIn signIn, ILogger logger, string providerName,
        string userClaim, Func<TokenEndpointResponse, string?> providerToken, IExternalAuthDiscoveryClient discoveryClient,
        string provider, List<ServerLocation> targetServerLocations, IProgress<ExternalAuthPhase> progress)
    {
        if (signIn.Tokens is null)
        {
            if (signIn.Error == "access_denied")
            {
                return ExternalAuthResult.Canceled();
            }

            if (string.IsNullOrEmpty(signIn.ErrorDescription))
            {
                logger.LogError("An unexpected error occurred during {Provider} authorization - {Error}", providerName, signIn.Error);
            }
            else
            {
                logger.LogError("An unexpected error occurred during {Provider} authorization - {Error} - {ErrorDescription}",
                    providerName, signIn.Error, signIn.ErrorDescription);
            }

            return ExternalAuthResult.Failure("An unexpected error occurred - " + signIn.Error);
        }

        var username = ReadIdTokenClaim(signIn.Tokens.IdToken, userClaim);
        if (string.IsNullOrEmpty(username))
        {
            logger.LogError("The ID token names no {Claim}", userClaim);
            return ExternalAuthResult.Failure("Failed to fetch user info");
        }

        logger.LogDebug("Detected signed-in user {UserName}", username);

        // signal that we are authenticated with the external provider
        progress.Report(ExternalAuthPhase.ServerSignIn);

        return await discoveryClient.SignInExternalAsync(targetServerLocations, username, provider,
            providerToken(signIn.Tokens)!).ConfigureAwait(false);
    }

    public static bool IsInteractionRequired(string? error) => error is not null && InteractionErrors.Contains(error);

    internal sealed class TokenEndpointResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }
    }
}

/// <summary>
/// The tokens of a sign-in, or the provider's error (<c>access_denied</c> when the user declined).
/// </summary>
internal sealed record OidcSignIn(OidcCodeFlow.TokenEndpointResponse? Tokens, string? Error, string? ErrorDescription)
{
    public static OidcSignIn Refused(string? error, string? errorDescription) => new(null, error ?? "null", errorDescription);
}
