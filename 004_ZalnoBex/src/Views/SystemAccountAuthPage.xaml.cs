using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

/// <summary>
/// Signs in with the Windows account; on failure it offers the standard sign-in page.
/// </summary>
public partial class SystemAccountAuthPage : ContentPage
{
    private readonly SystemAccountAuthViewModel _viewModel;

    public SystemAccountAuthPage(SystemAccountAuthViewModel vm)
    {
        InitializeComponent();
        BindingContext = _viewModel = vm;
    }

    /// <summary>
    /// Each time the page is shown the view model tries the sign-in again.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _viewModel.OnAppearing();
    }
}
