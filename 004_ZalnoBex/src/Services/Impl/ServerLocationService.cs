/*
 * Links the server-location picker to the login view. It closes the picker window held by the
 * login service and copies the picked location onto the login view model. The login selection
 * changes only when a location is picked and differs from the current one.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Services;
using ZalnoBex.Event.Impl;
using ZalnoBex.ViewModels;

namespace ZalnoBex.Services.Impl;

public class ServerLocationService : IServerLocationService
{
    private readonly ILogger<ServerLocationService> _logger;
    private readonly ILoginService _loginService;
    private readonly LoginViewModel _loginViewModel;
    private readonly ServerLocationViewModel _serverLocationViewModel;
    
    public ServerLocationService(ILogger<ServerLocationService> logger, ILoginService loginService, 
        LoginViewModel loginViewModel, ServerLocationViewModel serverLocationViewModel)
    {
        _logger = logger;
        _loginService = loginService;
        _loginViewModel = loginViewModel;
        _serverLocationViewModel = serverLocationViewModel;
    }

    public void CloseServerLocationView()
    {
        _logger.LogDebug("ServerLocationView closed.");
        // The null-conditional calls make this a no-op when no picker window is open.
        _loginService?.ServerLocationViewInstance?.Close();
    }

    public void SelectServerLocation()
    {
        if (_serverLocationViewModel == null || _loginViewModel == null)
        {
            return;
        }

        var selected = _serverLocationViewModel.SelectedServerLocation;
        if (selected == null || selected.Equals(_loginViewModel.SelectedServerLocation))
        {
            // nothing is selected or it's the same as current urn - quit
            return;
        }

        _loginViewModel.SelectedServerLocation = selected;
        // Clearing the picker's selection after copying it makes a later call with nothing new
        // picked return early.
        _serverLocationViewModel.SelectedServerLocation = null;
    }
}
