using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using ZalnoBex.ViewModels;

namespace ZalnoBex.Views
{
	#region Class ReloginPage
	/// <summary>
	/// This page's the one we display, when the user's authentication has expired
	/// and they should log in again or sign out.
	/// </summary>
	public partial class ReloginPage : ContentPage
	{
		/// <summary>
		/// The view model is supplied by the caller; the page only binds to it.
		/// </summary>
		public ReloginPage(ReloginViewModel vm)
		{
			InitializeComponent();
			// Set after InitializeComponent so the XAML bindings resolve against this view model.
			BindingContext = vm;
		}
	}
	#endregion
}
