/*
 * Code-behind for the app shell; construction just loads its XAML markup.
 */
using ZalnoBex.Services;
using ZalnoBex.Views;

namespace ZalnoBex;

public partial class AppShell : Shell
{
    /// <summary>
    /// Skipping InitializeComponent leaves the shell without its XAML-declared content.
    /// </summary>
    public AppShell() => InitializeComponent();
}
