/*
 * Logout page whose bindings come from the injected view model.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class LogoutPage
{
    public LogoutPage(LogoutViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
