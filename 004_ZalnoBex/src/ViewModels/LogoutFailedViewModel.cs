/*
 * Shows why a logout failed and lets the user either finish signing out anyway or retry, with each
 * choice sent as events on the event bus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZalnoBex.Event.Impl;

namespace ZalnoBex.ViewModels;

public sealed partial class LogoutFailedViewModel : ObservableObject, IQueryAttributable
{
    private const string DefaultErrorMessage = "Unknown error";
    
    internal const string ErrorMessageKey = "ErrorMessage";
    
    [ObservableProperty] private string _errorMessage;
    
    private readonly IEventBus _eventBus;

    public LogoutFailedViewModel(IEventBus eventBus)
    {
        _eventBus = eventBus;
        ErrorMessage = DefaultErrorMessage;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        query.TryGetValue(ErrorMessageKey, out var errorMessage);
        // A missing key or non-string value falls back to the default text.
        ErrorMessage = errorMessage as string ?? DefaultErrorMessage;
    }

    [RelayCommand]
    private void ContinueLogout()
    {
        // The user is signed out, told the logout succeeded, and the app moves to the tray, in
        // that order.
        _eventBus.Event(new SignOutEvent());
        _eventBus.Event(new MessageEvent("Successful logout."));
        _eventBus.Event(new ToTrayEvent());
    }

    [RelayCommand]
    private void RetryLogout()
    {
        // Retrying raises a sign-out request event rather than signing out directly.
        _eventBus.Event(new SignOutRequestEvent());
    }
}
