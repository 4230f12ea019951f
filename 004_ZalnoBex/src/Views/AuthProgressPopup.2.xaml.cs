/*
 * Progress popup whose bindings read from the injected view model.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class AuthProgressPopup
{
    public AuthProgressPopup(AuthProgressViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
