/*
 * Decides where the app goes when authentication is needed, based on the authentication type read
 * fresh from the options monitor on each call. Token mode and any unrecognised type go to the
 * login page. System-account mode either opens the system account page, or, for attempts not
 * requested by the user, minimises to the tray and tries a non-interactive sign-in, falling back
 * to the system account page when that fails or needs user interaction.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.ConfigSections;
using ZalnoBex.Helpers;
using ZalnoBex.Helpers.Impl;
using ZalnoBex.Views;

namespace ZalnoBex.Services;

/// <summary>
/// Handles authentication routing
/// </summary>
public sealed class AuthenticationService(
    ILogger<AuthenticationService> _logger,
    IOptionsMonitor<AuthenticationConfigSection> _options,
    ISystemAccountAuthService _authService,
    IRouterService _routerService,
    IWindowService _windowService
) : IAuthenticationService
{
    /// <inheritdoc />
    public async Task NavigateToAuthenticationAsync(bool requestedByUser)
    {
        // Any exception from routing or sign-in is logged and swallowed, so callers never see a
        // failure from this method.
        try
        {
            var authConfig = _options.CurrentValue;

            switch (authConfig.AuthenticationType)
            {
                case AuthenticationTypeSetting.Token:
                    await RouteToLoginAsync();
                    break;
                case AuthenticationTypeSetting.SystemAccount:
                    await HandleSystemAccountAuthAsync(authConfig, requestedByUser);
                    break;
                default:
                    _logger.LogError("Unknown authentication type {AuthenticationType}", authConfig.AuthenticationType);
                    await RouteToLoginAsync();
                    break;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error encountered while resolving login request");
        }
    }

    private Task RouteToLoginAsync()
    {
        return _routerService.Route<LoginPage>();
    }

    private async Task HandleSystemAccountAuthAsync(AuthenticationConfigSection authConfig, bool requestedByUser)
    {
        if (!_authService.IsPlatformSupported)
        {
            _logger.LogError("Platform not supported for non-interactive auth");
            await RouteToLoginAsync();
            return;
        }

        // A user-requested sign-in skips the silent attempt and shows the system account page
        // directly.
        if (requestedByUser)
        {
            await _routerService.Route<SystemAccountAuthPage>();
            return;
        }

        try
        {
            // The window goes to the tray first, and passing false forbids an interactive prompt;
            // on success nothing is routed here.
            await _windowService.ToTrayAsync();
            var result = await _authService.ExecuteAuthAsync(false, authConfig.DefaultDataCenterHostname);
            if (result.IsError)
            {
                var queryString = new Dictionary<string, object> { { "ErrorMessage", result.Message! } };
                await _routerService.Route<SystemAccountAuthPage>(queryString);
            }
        }
        catch (InteractiveAuthRequiredException)
        {
            // Interactive login is required, show the system account page
            await _routerService.Route<SystemAccountAuthPage>();
        }
    }
}
