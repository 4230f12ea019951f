/*
 * Code-behind for a CommunityToolkit popup whose XAML bindings resolve against the supplied
 * AuthProgressViewModel.
 */
using CommunityToolkit.Maui.Views;
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class AuthProgressPopup : Popup
{
    public AuthProgressPopup(AuthProgressViewModel viewModel)
    {
        // Builds the XAML layout before the view model is bound.
        InitializeComponent();
        
        // Assign the ViewModel
        BindingContext = viewModel;
    }
}
