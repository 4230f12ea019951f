/*
 * Drives the logout screen's view model. Text shows a single status line and marks the logout as
 * running, LogError and LogSuccess append lines, and Reset clears the text. Finish sets the
 * finished state and then publishes sign-out, message and to-tray events in that order.
 * FinishWithErrorAsync instead routes to the failure page and passes it the message.
 */
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZalnoBex.Event.Impl;
using ZalnoBex.Views;

namespace ZalnoBex.Services.Impl;

public class LogoutService : ILogoutService
{
    private const string LogoutTitleBase = "Logout log";
    
    private readonly IEventBus _eventBus;

    private readonly ViewModels.LogoutViewModel? _logoutViewModel;

    private readonly IRouterService _routerService;

    /// <summary>
    /// The setter always prefixes the base title, so "Finished" becomes "Logout log - Finished",
    /// while null or empty shows only "Logout log".
    /// </summary>
    public string? TitleMessage
    {
        get
        {
            return _logoutViewModel?.LogoutTitle;
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                _logoutViewModel!.LogoutTitle = LogoutTitleBase;
            }
            else
            {
                _logoutViewModel!.LogoutTitle = LogoutTitleBase + " - " + value;
            }
        }
    }
    
    public LogoutService(IEventBus eventBus, ViewModels.LogoutViewModel logoutViewModel, IRouterService routerService)
    {
        _eventBus = eventBus;
        _logoutViewModel = logoutViewModel;
        _routerService = routerService;
    }

    public void Reset()
    {
        _logoutViewModel.LogoutMessage = "";
        _logoutViewModel.IsRunning = false;
    }

    /// <summary>
    /// Replaces all earlier text instead of appending to it, unlike LogError and LogSuccess.
    /// </summary>
    public void Text(string message)
    {
        _logoutViewModel.LogoutMessage = message;
        _logoutViewModel.IsRunning = true;
    }

    public void Finish()
    {
        // The view model is updated before the events are published, so the screen already shows
        // the finished state when sign-out starts.
        TitleMessage = "Finished";
        _logoutViewModel.LogoutMessage = "Printers are uninstalled.";
        _logoutViewModel.IsRunning = false;
 
        // Actual logout
        _eventBus.Event(new SignOutEvent());
        
        // Notify message.
        _eventBus.Event(new MessageEvent("Successful logout.", false));
        
        // Move to tray.
        _eventBus.Event(new ToTrayEvent());
    }

    public async Task FinishWithErrorAsync(string message)
    {
        TitleMessage = "Finished";
        _logoutViewModel.LogoutMessage = message;
        _logoutViewModel.IsRunning = false;

        // The failure page receives the message under the key "ErrorMessage".
        await _routerService.Route<LogoutFailedPage>(new Dictionary<string, object>
        {
            { "ErrorMessage", message }
        });
    }

    public void LogError(string message)
    {
        // Appends the message followed by a newline, exactly as LogSuccess does, and leaves
        // IsRunning unchanged.
        _logoutViewModel.LogoutMessage += message + "\n";
    }

    public void LogSuccess(string message)
    {
        _logoutViewModel.LogoutMessage += message + "\n";
    }
}
