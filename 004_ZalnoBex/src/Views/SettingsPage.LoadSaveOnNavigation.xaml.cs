/*
 * Settings page loads its view model when navigated to and saves it when leaving, and gives the
 * view model a way to focus the refresh button.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class SettingsPage
{
    public SettingsPage(SettingsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        // Gives the view model a back-reference to this page so it can call FocusRefreshButton.
        vm.Page = this;
    }

    public void FocusRefreshButton()
    {
        RefreshButton.Focus();
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);

        if (BindingContext is SettingsViewModel vm)
        {
            // Runs on every navigation to this page, not only the first.
            vm.Load();
        }
    }

    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        base.OnNavigatingFrom(args);

        if (BindingContext is SettingsViewModel vm)
        {
            // Saves on every navigation away from this page.
            vm.Save();
        }
    }
}
