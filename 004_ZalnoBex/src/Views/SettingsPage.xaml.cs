/*
 * MAUI settings screen that receives its view model through the constructor, binds to it, and
 * tells it when navigation arrives at or leaves the page.
 */
using Microsoft.Maui.Controls;
using ZenmeBex.Sdk.Models;
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel _viewModel;

    public SettingsPage(SettingsViewModel vm)
    {
		InitializeComponent();
		// The same instance is kept in the field so the navigation overrides can call it.
		BindingContext = _viewModel = vm;
	}
    public void FocusRefreshButton()
    {
        // Gives keyboard focus to FolderEntry, the entry named in the page's XAML.
        FolderEntry.Focus();
    }
    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        _viewModel.ContentPage_NavigatedTo();
    }
    protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        base.OnNavigatingFrom(args);
        this.Content.Focus();   // should remove focus from any specific view so that view’s “focused” state is cleared.
        _viewModel.ContentPage_NavigatingFrom();
    }
}
