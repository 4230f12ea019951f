/*
 * Holds the title, message and running flag a logout page binds to; its only command asks through
 * the event bus for the page to close.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeBex.Event;
using ZalnoBex.Event.Impl;

namespace ZalnoBex.ViewModels;

public partial class LogoutViewModel : ObservableObject
{
    
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _logoutMessage;
    [ObservableProperty] private string _logoutTitle;
    
    private readonly IEventBus _eventBus;

    public LogoutViewModel(IEventBus eventBus)
    {
        _eventBus = eventBus;
    }
    
    [RelayCommand]
    private void Close()
    {
        _eventBus.Event(new CloseLogoutPageEvent());
    }
}
