using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.ConfigSections;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Helpers.Impl;

/// <summary>
/// Signs in with a Google account: the authorization code flow through the browser, then the
/// account's e-mail and ID token go to the service.
/// </summary>
internal sealed class GoogleAuthProvider : IExternalAuthProvider
{
    /// <summary>
    /// Must be a redirect URI registered for the client, or the provider never sends the browser back.
    /// </summary>
    private const string RedirectUriString = "com.zenmebex.zalnobex://GoogleAuth";

    private const string Scope = "openid email";

    private readonly ILogger<GoogleAuthProvider> _logger;
    private readonly ICustomWebAuthenticator _authenticator;
    private readonly IExternalAuthDiscoveryClient _discoveryClient;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<AuthenticationConfigSection> _options;

    public GoogleAuthProvider(ILogger<GoogleAuthProvider> logger, ICustomWebAuthenticator authenticator, IExternalAuthDiscoveryClient discoveryClient, IHttpClientFactory httpClientFactory, IOptionsMonitor<AuthenticationConfigSection> options)
    {
        _logger = logger;
        _authenticator = authenticator;
        _discoveryClient = discoveryClient;
        _httpClientFactory = httpClientFactory;
        _options = options;
    }

    public bool BlocksUI => false;

    public bool ForceServerSelection => false;

    public string IconPath => "google.png";

    public string LabelText => "Sign in with Google";

    public async Task<ExternalAuthResult> ExecuteAuthAsync(List<ServerLocation> targetServerLocations,
        string? loginHint, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Login started.");

        // Read on every sign-in, so a changed setting applies without a restart.
        var settings = _options.CurrentValue.Google;
        if (!settings.IsConfigured)
        {
            _logger.LogError("Google sign-in is not configured (Authentication:Google)");
            return ExternalAuthResult.Failure("Google sign-in is not configured");
        }

        try
        {
            using var client = _httpClientFactory.CreateClient();
            var signIn = await OidcCodeFlow.SignInAsync(_authenticator, client, settings, RedirectUriString, Scope,
                loginHint, "select_account", cancellationToken).ConfigureAwait(false);
            if (signIn.Tokens is null)
            {
                return HandleErrorResponse(signIn.Error, signIn.ErrorDescription);
            }

            var email = OidcCodeFlow.ReadIdTokenClaim(signIn.Tokens.IdToken, "email");
            if (string.IsNullOrEmpty(email))
            {
                _logger.LogError("The ID token names no e-mail address");
                return ExternalAuthResult.Failure("Failed to fetch user info");
            }

            _logger.LogDebug("Detected signed-in user {UserName}", email);

            // signal that we are authenticated with the external provider
            progress.Report(ExternalAuthPhase.ServerSignIn);

            return await _discoveryClient.SignInExternalAsync(targetServerLocations, email, "google",
                signIn.Tokens.IdToken!).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return ExternalAuthResult.Canceled();
        }
    }

    private ExternalAuthResult HandleErrorResponse(string? error, string? errorDesc)
    {
        // The user declining is a cancellation, not a failure.
        if (error == "access_denied")
        {
            return ExternalAuthResult.Canceled();
        }

        if (string.IsNullOrEmpty(errorDesc))
        {
            _logger.LogError("An unexpected error occurred during Google authorization - {Error}", error);
        }
        else
        {
            _logger.LogError("An unexpected error occurred during Google authorization - {Error} - {ErrorDescription}", error, errorDesc);
        }

        return ExternalAuthResult.Failure("An unexpected error occurred - " + error);
    }
}
