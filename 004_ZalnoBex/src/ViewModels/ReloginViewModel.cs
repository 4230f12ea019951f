/*
 * Backs a relogin screen: Relogin delegates to the login service, SignOut publishes a sign-out
 * request, and TryExternalLogin runs a chosen external provider against the current server. During
 * the external flow, a local popupOpen flag is shared by the progress callback and the finally
 * block, so whichever popup was shown last is closed at the end.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers;
using ZalnoBex.Services;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.ViewModels;

public partial class ReloginViewModel : ObservableObject
{
    private readonly ILogger<ReloginViewModel> _logger;

    private readonly IPopupService _popupService;
    private readonly ILoginService _loginService;
    private readonly IEventBus _eventBus;

    /// <summary>
    /// Exposed for binding; each item is the parameter that TryExternalLogin expects.
    /// </summary>
    public IEnumerable<IExternalAuthProvider> ExternalAuthProviders { get; }

    public ReloginViewModel(ILogger<ReloginViewModel> logger, IPopupService popupService, IEventBus eventBus, ILoginService loginService, IEnumerable<IExternalAuthProvider> externalAuthProviders)
    {
        _logger = logger;
        _popupService = popupService;
        _eventBus = eventBus;
        _loginService = loginService;
        ExternalAuthProviders = externalAuthProviders;
    }

    [RelayCommand]
    public Task Relogin()
    {
        return _loginService.Relogin();
    }

    [RelayCommand]
    public void SignOut()
    {
        _eventBus.Event(new SignOutRequestEvent());
    }

    [RelayCommand]
    private async Task TryExternalLogin(IExternalAuthProvider provider)
    {
        // When BlocksUI is true, no progress popup is shown, so popupOpen stays false until a
        // ServerSignIn phase arrives.
        var shouldShowPopup = !provider.BlocksUI;
        var tokenSource = new CancellationTokenSource();
        var popupOpen = false;

        try
        {
            if (shouldShowPopup)
            {
                _popupService.ShowPopup<AuthProgressViewModel>(viewModel =>
                {
                    // Cancelling in the popup cancels tokenSource, which is passed to the provider
                    // below; the catch block recognizes the resulting exception by this token.
                    viewModel.OnCancellationRequested = tokenSource.CancelAsync;
                });
                popupOpen = true;
            }

            // On ServerSignIn, the open popup is closed and replaced by a login activity
            // indicator. Other phases are ignored. Progress<T> posts this callback to the
            // synchronization context captured here.
            var progress = new Progress<ExternalAuthPhase>(phase =>
            {
                switch (phase)
                {
                    case ExternalAuthPhase.ServerSignIn:
                        if (popupOpen)
                            _popupService.ClosePopup(null);
                        _popupService.ShowPopup<LoginActivityIndicatorViewModel>();
                        popupOpen = true;
                        break;
                }
            });

            var targetServers = GetTargetServerLocations();
            
            var result = await provider.ExecuteAuthAsync(targetServers, null, progress, tokenSource.Token);

            // A result that is neither a success nor an error publishes nothing.
            if (result.IsSuccess)
            {
                _eventBus.Event(new LoginSuccessEvent());
                _eventBus.Event(new SynchronizePrintersEvent(true, false));
            }
            else if (result.IsError)
            {
                _eventBus.Event(new MessageEvent(result.Message ?? "", "Authentication failed", false));
            }
        }
        catch (Exception ex)
        {
            // Only a cancellation from this method's own token stays silent; any other exception,
            // including a cancellation from another token, is logged and reported.
            if (!(ex is OperationCanceledException oce && oce.CancellationToken == tokenSource.Token))
            {
                _logger.LogError(ex, "External authentication failed");
                _eventBus.Event(new MessageEvent("An unexpected error occured during authentication", false));
            }
        }
        finally
        {
            tokenSource.Dispose();
            if (popupOpen)
                _popupService.ClosePopup(null);
        }
    }

    private static List<ServerLocation> GetTargetServerLocations()
    {
        ServerLocation targetServerLocation = new ServerLocation
        {
            Id = "",
            DisplayName = "",
            ServerHostname = CredentialManager.BaseUri.Authority
        };

        return [targetServerLocation];
    }
}
