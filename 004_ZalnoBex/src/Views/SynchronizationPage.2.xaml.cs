/*
 * Synchronization page whose bindings come from the injected view model.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class SynchronizationPage
{
    public SynchronizationPage(SynchronizationViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
