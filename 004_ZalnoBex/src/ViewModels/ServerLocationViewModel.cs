/*
 * Lets the user pick a server location in a popup. The constructor starts loading the list from
 * the supplier without awaiting it. The two commands close the popup, either with a null result or
 * with the currently selected location as the result.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Services;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Extensions;
using ZalnoBex.Services;

namespace ZalnoBex.ViewModels;

public partial class ServerLocationViewModel : ObservableObject
{
    private readonly ILogger<ServerLocationViewModel> _logger;
    private readonly IServerLocationsSupplier _serverLocationsSupplier;
    private readonly IPopupService _popupService;
    
    [ObservableProperty] private List<ServerLocation> _serverLocations;

    [ObservableProperty] private ServerLocation _selectedServerLocation;

    public ServerLocationViewModel(
        ILogger<ServerLocationViewModel> logger,
        IServerLocationsSupplier serverLocationsSupplier,
        IPopupService popupService)
    {
        _logger = logger;
        _serverLocationsSupplier = serverLocationsSupplier;
        // Starts empty so bindings have a list before the async load completes; if the load
        // throws, the error is only logged and the list stays empty.
        _serverLocations = [];
        _popupService = popupService;

        InitServerLocations();
    }

    private async Task InitServerLocations()
    {
        try
        {
            ServerLocations = await _serverLocationsSupplier.GetServerLocations();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to load server list");
        }
    }
    
    [RelayCommand]
    private Task CloseServerLocationView()
    {
        return _popupService.ClosePopupAsync(null);
    }
    
    [RelayCommand]
    private Task SelectServerLocation()
    {
        // SelectedServerLocation is passed as is, so the result is null when nothing was selected.
        return _popupService.ClosePopupAsync(SelectedServerLocation);
    }
}
