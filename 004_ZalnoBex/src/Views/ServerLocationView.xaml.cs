using CommunityToolkit.Maui.Views;
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

/// <summary>
/// Code-behind for the <see cref="ServerLocationView"/> popup.
/// Connects the XAML UI to its <see cref="ServerLocationViewModel"/>.
/// </summary>
public partial class ServerLocationView : Popup
{
    /// <summary>
    /// Initializes a new instance of <see cref="ServerLocationView"/> with the given ViewModel.
    /// </summary>
    /// <param name="vm">The ViewModel providing server location data and commands.</param>
    public ServerLocationView(ServerLocationViewModel vm)
    {
        // InitializeComponent must run before BindingContext is set, so the XAML-declared bindings
        // exist and resolve against the view model once it is assigned.
        InitializeComponent();
        BindingContext = vm;
    }
}
