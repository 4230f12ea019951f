/*
 * Popup bound to the given code view model that focuses its code entry, then refocuses it on
 * opening and clears the WinUI native padding.
 */
namespace ZalnoBex.Views
{
    public partial class CodeView : CommunityToolkit.Maui.Views.Popup
    {
        public CodeView(ViewModels.CodeViewModel vm)
        {
            InitializeComponent();

            BindingContext = vm;

            CodeEntry.Focus();
            Opened += OnOpen;
        }

        private void OnOpen(object? sender, EventArgs e)
        {
            CodeEntry.Focus();

            // Skipped when no handler exists yet or the native view is not a WinUI control.
            if (CodeEntry.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Control nativeControl)
            {
                nativeControl.Padding = new Microsoft.UI.Xaml.Thickness(0);
            }
        }
    }
}
