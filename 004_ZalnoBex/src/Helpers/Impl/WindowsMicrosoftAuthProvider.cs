using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.ConfigSections;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Helpers.Impl;

/// <summary>
/// Signs in with the Microsoft identity platform through the browser (<see cref="WindowsWebAuthenticator" />),
/// then passes the user principal name and access token to the service. From the sign-in page the
/// user picks the account; for the Windows account (system-account sign-in) the sign-in is first
/// tried without the user, with the Microsoft account the Windows account is signed in with.
/// </summary>
internal sealed class WindowsMicrosoftAuthProvider : IExternalAuthProvider
{
    /// <summary>
    /// Must match the redirect URI registered for the client and the app's URL scheme, or the
    /// callback never returns to the app.
    /// </summary>
    private const string RedirectUriString = "com.zenmebex.zalnobex://MsAuth";

    private const string Scope = "openid profile email";

    private static readonly HttpClient HttpClient = new();

    private readonly ILogger<WindowsMicrosoftAuthProvider> _logger;
    private readonly IExternalAuthDiscoveryClient _discoveryClient;

    public WindowsMicrosoftAuthProvider(ILogger<WindowsMicrosoftAuthProvider> logger, IExternalAuthDiscoveryClient discoveryClient)
    {
        _logger = logger;
        _discoveryClient = discoveryClient;
    }

    public bool BlocksUI => false;

    public bool ForceServerSelection => false;

    public string IconPath => "microsoft.png";

    public string LabelText => "Sign in with Microsoft";

    public async Task<ExternalAuthResult> ExecuteAuthAsync(List<ServerLocation> targetServerLocations,
        string? loginHint, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Login started.");

        try
        {
            var signIn = await SignInAsync(loginHint, "select_account", cancellationToken).ConfigureAwait(false);
            return await CompleteAsync(signIn, targetServerLocations, progress).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return ExternalAuthResult.Canceled();
        }
    }

    /// <summary>
    /// Signs in with the Windows account's Microsoft account. A sign-in that needs the user throws
    /// <see cref="InteractiveAuthRequiredException" /> unless the context allows asking them.
    /// </summary>
    public async Task<ExternalAuthResult> ExecuteAuthAsync(MicrosoftAuthContext context, List<ServerLocation> targetServerLocations, IProgress<ExternalAuthPhase> progress)
    {
        _logger.LogInformation("System account login started.");

        try
        {
            var loginHint = context.LoginHint;
            var signIn = await SignInAsync(loginHint, "none", CancellationToken.None).ConfigureAwait(false);
            if (OidcCodeFlow.IsInteractionRequired(signIn.Error))
            {
                _logger.LogDebug("Silent sign-in needs the user: {Error}", signIn.Error);
                if (!context.AllowInteractiveLogin)
                {
                    throw new InteractiveAuthRequiredException();
                }

                signIn = await SignInAsync(loginHint, "select_account", CancellationToken.None).ConfigureAwait(false);
            }

            return await CompleteAsync(signIn, targetServerLocations, progress).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return ExternalAuthResult.Canceled();
        }
    }

    private Task<OidcSignIn> SignInAsync(string? loginHint, string prompt, CancellationToken cancellationToken)
    {
        // Read on every sign-in, so a changed setting applies without a restart. This provider is
        // also made outside DI (SystemAccountAuthService), so the settings come from the app's services.
        var settings = ZalnoBex.Services.ServiceProvider.GetService<IOptionsMonitor<AuthenticationConfigSection>>()?.CurrentValue.Microsoft;
        if (settings is not { IsConfigured: true })
        {
            _logger.LogError("Microsoft sign-in is not configured (Authentication:Microsoft)");
            return Task.FromResult(OidcSignIn.Refused("not_configured", "Microsoft sign-in is not configured"));
        }

        return OidcCodeFlow.SignInAsync(WindowsWebAuthenticator.Instance, HttpClient, settings, RedirectUriString, Scope,
            loginHint, prompt, cancellationToken);
    }

    private Task<ExternalAuthResult> CompleteAsync(OidcSignIn signIn, List<ServerLocation> targetServerLocations, IProgress<ExternalAuthPhase> progress)
        // The user principal name identifies the user on the service.
        => OidcCodeFlow.CompleteAsync(signIn, _logger, "Microsoft", "preferred_username", tokens => tokens.AccessToken,
            _discoveryClient, "microsoft", targetServerLocations, progress);
}
