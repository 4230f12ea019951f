using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class UnavailablePage : ContentPage
{
    /// <summary>
    /// The view model is the app's one instance, which the unavailable jobs are queued on.
    /// </summary>
    public UnavailablePage(UnavailableViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
