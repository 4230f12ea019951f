/*
 * Login page binds its view model, publishes a ShowLogin event and reloads the view model whenever
 * it appears.
 */
using ZalnoBex.ViewModels;
using ZenmeBex.Event;

namespace ZalnoBex.Views;

public partial class LoginPage
{
    public LoginPage(LoginViewModel vm, IEventBus eventBus)
    {
        InitializeComponent();
        BindingContext = vm;

        // Published once per page instance at construction, not on each appearance.
        eventBus.Publish(new Event("ShowLogin", null));
    }

    protected override void OnAppearing()
    {
        if (BindingContext is LoginViewModel vm)
        {
            vm.Load();
        }
    }
}
