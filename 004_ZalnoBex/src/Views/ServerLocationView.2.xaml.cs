/*
 * Server location view whose bindings come from the injected view model.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class ServerLocationView
{
    public ServerLocationView(ServerLocationViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
