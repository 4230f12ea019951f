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
            return await OidcCodeFlow.CompleteAsync(signIn, _logger, "Google", "email", tokens => tokens.IdToken,
                _discoveryClient, "google", targetServerLocations, progress).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return ExternalAuthResult.Canceled();
        }
    }
}
