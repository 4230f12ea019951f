/*
 * Shows a page whose markup bindings read from the view model passed to its constructor.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views
{
    public partial class LogoutFailedPage : ContentPage
    {
        public LogoutFailedPage(LogoutFailedViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }
    }
}
