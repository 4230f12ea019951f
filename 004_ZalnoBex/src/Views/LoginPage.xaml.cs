/*
 * Login screen bound to the injected view model; each appearance publishes a tray login event on
 * the bus, and each disappearance clears the view model's error message.
 */
using ZalnoBex.Event.Impl;
using ZalnoBex.ViewModels;
using ZenmeBex.Event;

namespace ZalnoBex.Views;

public partial class LoginPage : ContentPage
{
    private readonly LoginViewModel _viewModel;
    private readonly IEventBus _eventBus;

    public LoginPage(LoginViewModel vm, IEventBus eventBus)
    {
        InitializeComponent();
        BindingContext = vm;
        _viewModel = vm;
        _eventBus = eventBus;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _eventBus.Event(new TrayOnLoginEvent());

        // Focus email entry
        EmailEntry.Focus();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Cleared so that an earlier error is not still shown when the page appears again.
        _viewModel.ErrorMessage = "";
    }
}
