/*
 * Popup that loads its XAML layout and binds it to a new view model.
 */
using CommunityToolkit.Maui.Views;

namespace ZalnoBex.Views.Popups;


public partial class LoginActivityIndicatorPopup : Popup
{
    public LoginActivityIndicatorPopup()
    {
        InitializeComponent();
        BindingContext = new ViewModels.LoginActivityIndicatorViewModel();
    }
}
