/*
 * Writes synchronization status into the view model the log view binds to. It keeps a title built
 * from a fixed base plus a suffix, a text log that only grows until Reset, and a progress value
 * that also sets the running flag. Text, LogError and LogSuccess all append the message and a
 * newline in the same way.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Services.Impl;

public class SynchronizationService : ISynchronizationService
{
    private readonly SynchronizationViewModel _synchronizationViewModel;

    public string TitleMessage
    {
        set
        {
            // For example, "Running" gives "Synchronization log - Running", and null or empty
            // leaves just the base.
            if (string.IsNullOrEmpty(value))
            {
                _synchronizationViewModel.SynchronizationTitle = _synchronizationTitleBase;
            }
            else
            {
                _synchronizationViewModel.SynchronizationTitle = _synchronizationTitleBase + " - " + value;
            }
        }
        get => _synchronizationViewModel?.SynchronizationTitle;
    }
    private readonly string _synchronizationTitleBase = "Synchronization log";
    public SynchronizationService(SynchronizationViewModel synchronizationViewModel)
    {
        _synchronizationViewModel = synchronizationViewModel;
    }

    public void Text(string text)
    {
        _synchronizationViewModel.SynchronizationLog += text + "\n";
    }

    public void Reset()
    {
        _synchronizationViewModel.SynchronizationMessage = "";
        _synchronizationViewModel.SynchronizationLog = "";
        _synchronizationViewModel.Progress = 0;
        // Reset leaves the view not running even though progress is 0; a later SetProgress below 1
        // marks a run as active.
        _synchronizationViewModel.IsRunning = false;
    }

    public void SetProgress(double progress)
    {
        _synchronizationViewModel.Progress = progress;
        // For example, progress 0 or 0.5 sets IsRunning to true, and 1 or more sets it to false.
        _synchronizationViewModel.IsRunning = _synchronizationViewModel.Progress < 1;
    }

    public void LogError(string message)
    {
        _synchronizationViewModel.SynchronizationLog += message + "\n";
    }

    public void LogSuccess(string message)
    {
        _synchronizationViewModel.SynchronizationLog += message + "\n";
    }
}
