using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZenmeBex.Service.Impl;
using ZalnoBex.Event.Impl;

namespace ZalnoBex.ViewModels;

/// <summary>
/// ViewModel backing the settings page: the download folder, the scan workflow and its password,
/// the download options and the automatic update. SettingsService fills it and reads it; the
/// commands hand the work to the event bus.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private const string ShowPasswordIcon = "ic_visibility.png";
    private const string HidePasswordIcon = "ic_visibility_off.png";

    private readonly ILogger<SettingsViewModel> _logger;
    private readonly IEventBus _eventBus;
    private readonly IFolderPicker _folderPicker;
    private readonly IScheduledService _scheduledService;

    /// <summary>
    /// The update option shows only where the app has an update check to run (MauiProgram
    /// registers one); without it the parameter keeps its default.
    /// </summary>
    public SettingsViewModel(ILogger<SettingsViewModel> logger, IEventBus eventBus, IFolderPicker folderPicker, IScheduledService scheduledService, IUpdateService? updateService = null)
    {
        _logger = logger;
        _eventBus = eventBus;
        _folderPicker = folderPicker;
        _scheduledService = scheduledService;
        _isUpdatable = updateService is not null;
    }

    [ObservableProperty] private bool _isUpdatable;

    /// <summary>
    /// On by default, as the update task starts with every sign-in; saving applies it.
    /// </summary>
    [ObservableProperty] private bool _update = true;

    [ObservableProperty] private string? _folder;

    /// <summary>
    /// Empty while the folder is empty or an existing folder; the page hides the label then.
    /// </summary>
    [ObservableProperty] private string _folderError = "";

    /// <summary>
    /// Filled by SettingsService.RefreshFlows, "All" first.
    /// </summary>
    public ObservableCollection<ScanWorkflow> ScanWorkflows { get; } = [];

    [ObservableProperty] private ScanWorkflow? _selectedScanWorkflow;

    [ObservableProperty] private bool _isRefreshEnabled = true;

    [ObservableProperty] private string? _workflowPassword;

    [ObservableProperty] private bool _hidePassword = true;

    /// <summary>
    /// The icon of the password button: what a click does (show while hidden, hide while shown).
    /// </summary>
    [ObservableProperty] private string _source = ShowPasswordIcon;

    [ObservableProperty] private bool _saveToXML;

    [ObservableProperty] private bool _deleteAfterDownload;

    /// <summary>
    /// Set by SettingsService.UpdateRunButton from the downloader task's state.
    /// </summary>
    [ObservableProperty] private string _startDownloadingButton = "START DOWNLOADING";

    [ObservableProperty] private bool _canStartDownload;

    [ObservableProperty] private bool _canSaveSetting = true;

    /// <summary>
    /// A running download can always be stopped; a new one needs an existing folder and a chosen
    /// workflow. Called again whenever the downloader starts or stops.
    /// </summary>
    public void ResolveCanStartDownload()
    {
        CanStartDownload = _scheduledService.IsRunning(DocumentDownloaderTask.KEY)
            || (!string.IsNullOrEmpty(Folder) && FolderError.Length == 0 && SelectedScanWorkflow is not null);
    }

    /// <summary>
    /// The folder may have been made or removed, and the downloader started or stopped, while the
    /// page was away (sign-in starts it when the saved configuration says so).
    /// </summary>
    public void ContentPage_NavigatedTo()
    {
        CheckFolder();
    }

    /// <summary>
    /// A password shown on the page is hidden again when the page is left.
    /// </summary>
    public void ContentPage_NavigatingFrom()
    {
        HidePassword = true;
    }

    partial void OnFolderChanged(string? value)
    {
        CheckFolder();
    }

    /// <summary>
    /// A typed or picked folder must be a full path to an existing folder; an empty one is allowed
    /// (saving it turns the download off). Saving and starting wait for a valid folder.
    /// </summary>
    private void CheckFolder()
    {
        FolderError = string.IsNullOrEmpty(Folder) || (Path.IsPathFullyQualified(Folder) && Directory.Exists(Folder))
            ? ""
            : "The folder does not exist.";
        CanSaveSetting = FolderError.Length == 0;
        ResolveCanStartDownload();
    }

    partial void OnSelectedScanWorkflowChanged(ScanWorkflow? value)
    {
        ResolveCanStartDownload();
    }

    partial void OnHidePasswordChanged(bool value)
    {
        Source = value ? ShowPasswordIcon : HidePasswordIcon;
    }

    /// <summary>
    /// The host's folder dialog; a cancelled dialog leaves the folder as it is.
    /// </summary>
    [RelayCommand]
    private async Task PickFolder(CancellationToken cancellationToken)
    {
        var result = await _folderPicker.PickAsync(cancellationToken);
        if (result is { IsSuccessful: true, Folder: { } folder })
        {
            Folder = folder.Path;
            CheckFolder(); // Picking the folder typed before it existed sets the same text, which raises no change.
        }
        else
        {
            _logger.LogDebug(result.Exception, "No folder picked.");
        }
    }

    [RelayCommand]
    private void Refresh()
    {
        _eventBus.Event(new RefreshScanWorkflowsEvent());
    }

    [RelayCommand]
    private void ChangePasswordVisibility()
    {
        HidePassword = !HidePassword;
    }

    [RelayCommand]
    private void StartDownloading()
    {
        _eventBus.Event(new StartDownloadingEvent());
    }

    [RelayCommand]
    private void Save()
    {
        _eventBus.Event(new SaveSettingsEvent());
    }
}
