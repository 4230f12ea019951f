/*
 * Builds the page's XAML controls, then binds them to the injected view model.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class SynchronizationPage : ContentPage
{
    public SynchronizationPage(SynchronizationViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
