/*
 * Drives a page that signs a system account in through ISystemAccountAuthService against a chosen
 * server hostname. The constructor seeds the hostname and the location-edit flag from
 * AuthenticationConfigSection, and a main-thread change listener keeps the flag current until
 * Dispose releases it. Both OnAppearing and the Login command run TryLoginAsync, which lets only
 * one attempt run at a time and locks the controls while it runs. Failures are reported through
 * ErrorMessage, which also drives SigninRedirectVisible.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.ConfigSections;
using ZenmeBex.Sdk.Models;
using ZalnoBex.Helpers;
using ZalnoBex.Helpers.Impl;
using ZalnoBex.Services;
using ZalnoBex.Views;

namespace ZalnoBex.ViewModels;

public sealed partial class SystemAccountAuthViewModel : ObservableObject, IQueryAttributable, IDisposable
{
    private readonly ISystemAccountAuthService _authService;
    private readonly ILogger<SystemAccountAuthViewModel> _logger;
    private readonly IDisposable? _authOptionsSubscription;
    private readonly IRouterService _routerService;
    private readonly IPopupService _popupService;

    /// <summary>
    /// Holds 0 when idle and 1 while a login attempt runs, swapped with Interlocked so overlapping
    /// calls from OnAppearing and the Login command cannot both proceed.
    /// </summary>
    private int _status;

    [ObservableProperty]
    private bool _isRunning;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SigninRedirectVisible))]
    private string? _errorMessage;
    [ObservableProperty]
    private string? _selectedServerHostname;
    [ObservableProperty]
    private bool _isLoginButtonEnabled;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocationEntryReadOnly))]
    private bool _isLocationSettingEnabled;

    public bool IsLocationEntryReadOnly => !IsLocationSettingEnabled;
    public bool SigninRedirectVisible => !string.IsNullOrEmpty(ErrorMessage);

    public SystemAccountAuthViewModel(ISystemAccountAuthService authService, ILogger<SystemAccountAuthViewModel> logger, IOptionsMonitor<AuthenticationConfigSection> authOptions, IRouterService routerService, IPopupService popupService)
    {
        _authService = authService;
        _logger = logger;
        _routerService = routerService;
        _popupService = popupService;
        var settings = authOptions.CurrentValue;
        SelectedServerHostname = settings.DefaultDataCenterHostname;
        _authOptionsSubscription = authOptions.AddMainThreadChangeListener(ApplyOptions);
        // Applied once here so the flag matches the current options before any change notification
        // arrives.
        ApplyOptions(settings);
    }

    private void ApplyOptions(AuthenticationConfigSection settings)
    {
        IsLocationSettingEnabled = !settings.DisableDataCenterSelection;
    }

    public void OnAppearing()
    {
        // The task is discarded; TryLoginAsync catches and logs exceptions from the login itself.
        _ = TryLoginAsync();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        query.TryGetValue(nameof(ErrorMessage), out object? errorMessage);
        // A missing key or a non-string value clears ErrorMessage, which also hides the sign-in
        // redirect.
        ErrorMessage = errorMessage as string;
    }

    public void Dispose()
    {
        _authOptionsSubscription?.Dispose();
    }

    [RelayCommand]
    private Task Login() => TryLoginAsync();

    [RelayCommand]
    private Task StandardLogin() => _routerService.Route<LoginPage>();
    [RelayCommand]
    private async Task ShowServerLocationView()
    {
        // The result is null when the popup returns nothing or something other than a
        // ServerLocation, and then the current hostname is kept.
        var serverLocation = await _popupService.ShowPopupAsync<ServerLocationViewModel>() as ServerLocation;

        if (serverLocation is not null)
        {
            SelectedServerHostname = serverLocation.ServerHostname;
        }
    }

    private async Task TryLoginAsync()
    {
        // Exchange returns the previous value, so a nonzero result means another attempt is in
        // progress and this call does nothing.
        if (Interlocked.Exchange(ref _status, 1) != 0)
        {
            return;
        }

        // Captured before SetIsRunning disables location editing, so the finally block can restore
        // it.
        bool originalValue = IsLocationSettingEnabled;

        try
        {
            SetIsRunning(true, false);

            await TryLoginCoreAsync(handleInteractiveAuthError: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = "An unexpected error occurred";
            _logger.LogError(ex, "System account authentication failed");
        }
        finally
        {
            SetIsRunning(false, originalValue);
            // Reset last, so a new attempt can start only after the controls are restored.
            Interlocked.Exchange(ref _status, 0);
        }
    }

    private async Task TryLoginCoreAsync(bool handleInteractiveAuthError)
    {
        try
        {
            ErrorMessage = null;

            // allowInteractiveLogin is always true here: the user is on the page, so the provider
            // may ask them to sign in.
            ExternalAuthResult result = await _authService.ExecuteAuthAsync(allowInteractiveLogin: true, SelectedServerHostname);
            // An error result returns before the canceled check, so its message is never replaced.
            if (result.IsError)
            {
                ErrorMessage = result.Message;
                return;
            }

            if (result.IsCanceled)
            {
                ErrorMessage = "User consent required to sign in";
            }
        }
        catch (InteractiveAuthRequiredException)
        {
            // The first InteractiveAuthRequiredException triggers one retry with the same
            // arguments, and a second one sets the consent message. Other exceptions propagate to
            // TryLoginAsync.
            if (handleInteractiveAuthError)
            {
                await TryLoginCoreAsync(handleInteractiveAuthError: false);
                return;
            }

            ErrorMessage = "User consent required to sign in";
        }
    }

    private void SetIsRunning(bool isRunning, bool isLocationEnabled)
    {
        IsRunning = isRunning;
        // The login button is enabled exactly when no attempt is running.
        IsLoginButtonEnabled = !isRunning;
        IsLocationSettingEnabled = isLocationEnabled;
    }
}
