/*
 * Drives a login screen. It tracks an email address and a running flag to decide whether login is
 * allowed, and works out which server locations a sign-in should target before handing them to the
 * login service or to an external auth provider. The target comes from a configured or picked
 * hostname, from a popup picker, or from the full list given by IServerLocationsSupplier when no
 * hostname is set. Both login commands hold Running true while they work and report unexpected
 * failures on the event bus instead of throwing. An options change subscription keeps location
 * editing in step with configuration, and Dispose releases it.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.ConfigSections;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Services;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers;
using ZalnoBex.Services;

namespace ZalnoBex.ViewModels;

public sealed partial class LoginViewModel : ObservableObject, IQueryAttributable, IDisposable
{
    private readonly ILogger<LoginViewModel> _logger;
    private readonly IServerLocationsSupplier _serverLocationsSupplier;
    private readonly IPopupService _popupService;
    private readonly IEventBus _eventBus;
    private readonly ILoginService _loginService;
    private readonly IDisposable? _authOptionsSubscription;
    private readonly IDialogService _dialogService;

    public IEnumerable<IExternalAuthProvider> ExternalAuthProviders { get; }

    private string _email;
    
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isLoginButtonEnabled;
    /// <summary>
    /// The attribute raises a change for IsLocationEntryReadOnly whenever this flag changes, so the
    /// derived property on the next line stays in step without its own backing field.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsLocationEntryReadOnly))] private bool _isLocationSettingEnabled;
    public bool IsLocationEntryReadOnly => !this._isLocationSettingEnabled;
    [ObservableProperty] private bool _isLocationSettingExpanded;
    [ObservableProperty] private string _locationSettingString = "Show advanced settings...";
    [ObservableProperty] private string? _selectedServerHostname;

    public string Email
    {
        get => _email;
        // No equality check is made, so every assignment recomputes button availability and raises
        // a change, even when the value is the same.
        set
        {
            _email = value;
            IsLoginButtonEnabled = CheckLoginButtonAvailability();
            OnPropertyChanged(nameof(Email));
        }
    }

    private bool _running;

    public bool Running
    {
        get => _running;
        set
        {
            // Setting Running to true disables the login button through
            // CheckLoginButtonAvailability, so a second login can't be started while one is in
            // progress.
            _running = value;
            IsLoginButtonEnabled = CheckLoginButtonAvailability();
            OnPropertyChanged(nameof(Running));
        }
    }

    private ServerLocation? _serverLocation;
    
    public ServerLocation? SelectedServerLocation
    {
        get => _serverLocation;
        set
        {
            // A null value leaves the previous location and hostname in place, and only button
            // availability is recomputed.
            if (value is not null)
            {
                // The location view fetches a fresh option array, objects with the same id
                // but different reference than the option in the database
                var serverLocation = new ServerLocation
                {
                    Id = value.Id,
                    DisplayName = value.DisplayName,
                    ServerHostname = value.ServerHostname
                };
                _serverLocation = serverLocation;
                // GetTargetServerLocationsAsync reads SelectedServerHostname, so setting it here
                // makes the picked location the login target.
                SelectedServerHostname = serverLocation.ServerHostname;
            }
            IsLoginButtonEnabled = CheckLoginButtonAvailability();
        }
    }

    public LoginViewModel(
        ILogger<LoginViewModel> logger, 
        IServerLocationsSupplier serverLocationsSupplier,
        IEnumerable<IExternalAuthProvider> externalAuthProviders, 
        IPopupService popupService, 
        IEventBus eventBus, 
        ILoginService loginService,
        IOptionsMonitor<AuthenticationConfigSection> authOptions,
        IDialogService dialogService)
    {
        _logger = logger;
        _serverLocationsSupplier = serverLocationsSupplier;
        ExternalAuthProviders = externalAuthProviders;
        _popupService = popupService;
        _eventBus = eventBus;
        _loginService = loginService;
        _dialogService = dialogService;

        var authSettings = authOptions.CurrentValue;
        SelectedServerHostname = authSettings.DefaultDataCenterHostname;
        // A non-empty DefaultDataCenterHostname in configuration starts the advanced section
        // expanded with the Hide label, so the preset hostname is visible.
        IsLocationSettingExpanded = !string.IsNullOrEmpty(SelectedServerHostname);
        if (IsLocationSettingExpanded)
        {
            LocationSettingString = "Hide advanced settings...";
        }
        _authOptionsSubscription = authOptions.AddMainThreadChangeListener(ApplyOptions);
        // ApplyOptions is also called directly, so the current configuration takes effect at once
        // as well as on later changes.
        ApplyOptions(authSettings);
    }

    private void ApplyOptions(AuthenticationConfigSection settings)
    {
        // DisableDataCenterSelection set to true makes this false, which in turn makes
        // IsLocationEntryReadOnly true.
        IsLocationSettingEnabled = !settings.DisableDataCenterSelection;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        query.TryGetValue("ErrorMessage", out var errorMessage);
        // A missing key or a non-string value gives null through the as cast, so navigating here
        // without a string ErrorMessage clears any earlier message.
        ErrorMessage = errorMessage as string;
    }
    
    private static readonly Regex _emailRegex = EmailValidator();

    [GeneratedRegex(@"^[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-zA-Z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?\.)+[a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9])?$")]
    private static partial Regex EmailValidator();

    private bool CheckLoginButtonAvailability()
    {
        // The empty check comes first and short-circuits, because Regex.IsMatch throws on a null
        // input.
        return !string.IsNullOrEmpty(Email) &&
               _emailRegex.IsMatch(Email) &&
               !this.Running;
    }

    [RelayCommand]
    public async Task Login()
    {
        try
        {
            Running = true;
            // Passing false means that, with no hostname set, every location from the supplier is
            // tried and no picker is shown.
            List<ServerLocation> targetServerLocations = await GetTargetServerLocationsAsync(false);
            if (targetServerLocations.Count == 0)
            {
                // An empty list skips the login call, and finally still clears Running.
                return;
            }

            await this._loginService.Login(Email, targetServerLocations);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Login failed");
            _eventBus.Event(new MessageEvent("An unexpected error occured during authentication"));
        }
        finally
        {
            Running = false;
        }
    }

    [RelayCommand]
    private async Task ShowServerLocationView()
    {
        var serverLocation =
            await _popupService.ShowPopupAsync<ServerLocationViewModel>() as ServerLocation;

        if (serverLocation is not null)
        {
            SelectedServerLocation = serverLocation;
        }
    }

    [RelayCommand]
    private void ShowLocationSetting()
    {
        if (IsLocationSettingExpanded)
        {
            IsLocationSettingExpanded = false;
            LocationSettingString = "Show advanced settings...";
        }
        else
        {
            IsLocationSettingExpanded = true;
            LocationSettingString = "Hide advanced settings...";
        }
    }
    
    [RelayCommand]
    private async Task TryExternalLogin(IExternalAuthProvider provider)
    {
        // The source belongs to this call. The progress popup cancels it, and finally disposes it.
        var tokenSource = new CancellationTokenSource();
        var popupOpen = false;
        try
        {
            Running = true;
            // Providers that block the UI get no cancellable popup, so popupOpen stays false
            // unless the ServerSignIn phase later shows the activity indicator.
            if (!provider.BlocksUI)
            {
                // The popup's cancel callback cancels the token that is passed to
                // ExecuteAuthAsync, which ends the provider's work.
                this._popupService.ShowPopup<AuthProgressViewModel>(viewModel => viewModel.OnCancellationRequested = tokenSource.CancelAsync);
                popupOpen = true;
            }

            // The server sign-in phase (the browser has handed the sign-in back) swaps the cancellable
            // progress popup for a plain activity indicator. Any later phase is ignored, and popupOpen stays true so that the finally
            // block closes whichever popup is showing.
            var progress = new Progress<ExternalAuthPhase>(phase =>
            {
                if (phase != ExternalAuthPhase.ServerSignIn)
                {
                    return;
                }
                if (popupOpen)
                {
                    this._popupService.ClosePopup();
                }
                this._popupService.ShowPopup<LoginActivityIndicatorViewModel>();
                popupOpen = true;
            });
            // ForceServerSelection makes a missing hostname open the picker instead of falling
            // back to every supplied location.
            List<ServerLocation> targetServerLocations = await GetTargetServerLocationsAsync(provider.ForceServerSelection);
            if (targetServerLocations.Count == 0)
            {
                // Returning here still runs finally, which closes the progress popup opened above.
                return;
            }

            var result = await provider.ExecuteAuthAsync(
                targetServerLocations,
                Email,
                progress,
                tokenSource.Token);

            // A result that is neither success nor error publishes nothing.
            if (result.IsSuccess)
            {
                _eventBus.Event(new LoginSuccessEvent());
                _eventBus.Event(new SynchronizePrintersEvent());
            }
            else if (result.IsError)
            {
                // A null message is sent as an empty string under the failure title.
                _eventBus.Event(new MessageEvent(result.Message ?? "", "Authentication failed"));
            }
        }
        catch (Exception e)
        {
            // A cancellation is silent only when it comes from this call's own token, that is,
            // when the user cancelled from the progress popup. Any other OperationCanceledException,
            // including one from an inner timeout, is logged and reported like any other failure.
            if (e is not OperationCanceledException canceledException || canceledException.CancellationToken != tokenSource.Token)
            {
                _logger.LogError(e, "External authentication failed");
                _eventBus.Event(new MessageEvent("An unexpected error occured during authentication"));
            }
        }
        finally
        {
            // Running is reset before the popup is closed. popupOpen reflects whichever popup was
            // last shown, either the progress popup or the activity indicator.
            Running = false;
            tokenSource.Dispose();
            if (popupOpen)
            {
                _popupService.ClosePopup();
            }
        }
    }

    private async ValueTask<List<ServerLocation>> GetTargetServerLocationsAsync(bool forceSelection)
    {
        var dataCenterHostname = SelectedServerHostname;
        if (string.IsNullOrEmpty(dataCenterHostname))
        {
            if (forceSelection)
            {
                var selectedServerLocation = await _popupService.ShowPopupAsync<ServerLocationViewModel>() as ServerLocation;
                if (selectedServerLocation is not null)
                {
                    dataCenterHostname = selectedServerLocation.ServerHostname;
                    SelectedServerLocation = selectedServerLocation;
                    // A picked location also expands the advanced section, so the chosen hostname
                    // is shown after a forced selection.
                    IsLocationSettingExpanded = true;
                    LocationSettingString = "Hide advanced settings...";
                }
                else
                {
                    await _dialogService.ShowAlertAsync("Authentication failed", "You must select a datacenter for web authentication", "OK");
                    return [];
                }
            }
            else
            {
                return await _serverLocationsSupplier.GetServerLocations();
            }
        }

        var serverLocation = _serverLocation;
        // The stored location is reused only when its hostname matches exactly. For example, a
        // configured hostname with no picked location, or one that differs from the picked
        // location, gets a custom location built by CreateCustom.
        if (serverLocation == null || !serverLocation.ServerHostname.Equals(dataCenterHostname))
        {
            serverLocation = ServerLocation.CreateCustom(dataCenterHostname);
        }
        return [serverLocation];
    }

    public void Dispose()
    {
        // Releases the options change listener registered in the constructor, so configuration
        // changes stop reaching this instance.
        _authOptionsSubscription?.Dispose();
    }

}
