/*
 * Relogin page whose bindings come from the injected view model.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class ReloginPage
{
    public ReloginPage(ReloginViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
