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
            // Moves focus to the code entry when the view opens, so typing can start immediately.
            CodeEntry.Focus();
        }
    }
}
