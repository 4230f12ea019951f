using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalnoBex.Services;

namespace ZalnoBex.ViewModels;

/// <summary>
/// ViewModel backing the synchronization window. Exposes the synchronization log, a title and
/// a running flag for binding. Close minimises the window to the system tray.
/// </summary>
public partial class SynchronizationViewModel : ObservableObject
{
    private readonly ILifeCycleService _lifeCycleService;

    public SynchronizationViewModel(ILifeCycleService lifeCycleService)
    {
        _lifeCycleService = lifeCycleService;
    }

    [ObservableProperty]
    private string _synchronizationLog;

    [ObservableProperty]
    private string _synchronizationTitle;

    [ObservableProperty]
    private bool _isRunning;

    /// <summary>
    /// Returning the task makes CloseCommand asynchronous, so by default it cannot run again until
    /// the minimise call completes.
    /// </summary>
    [RelayCommand]
    private Task Close()
    {
        // Goes to the tray instead of exiting, so a running sync carries on.
        return _lifeCycleService.MinimiseToTrayAsync();
    }
}
