/*
 * Logout page whose XAML binds to the supplied LogoutViewModel.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class LogoutPage : ContentPage
{
    public LogoutPage(LogoutViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
