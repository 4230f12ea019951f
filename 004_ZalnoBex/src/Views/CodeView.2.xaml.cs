/*
 * Code view bound to its view model; opening it focuses the code entry.
 */
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class CodeView
{
    public CodeView(CodeViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    private void OnOpen(object? sender, EventArgs e)
    {
        CodeEntry.Focus();
    }
}
