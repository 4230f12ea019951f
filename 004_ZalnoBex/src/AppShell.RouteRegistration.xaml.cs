/*
 * Builds the app shell and registers each page type under its own class name as a navigation
 * route, so navigation by those names creates the matching page.
 */
using ZalnoBex.Views;

namespace ZalnoBex;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        Routing.RegisterRoute(nameof(MainPage), typeof(MainPage));
        Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));
        Routing.RegisterRoute(nameof(PrintQueuePage), typeof(PrintQueuePage));
        Routing.RegisterRoute(nameof(SynchronizationPage), typeof(SynchronizationPage));
        Routing.RegisterRoute(nameof(LoginPage), typeof(LoginPage));
        Routing.RegisterRoute(nameof(LogoutPage), typeof(LogoutPage));
        Routing.RegisterRoute(nameof(ServerLocationView), typeof(ServerLocationView));
        Routing.RegisterRoute(nameof(AuthProgressPopup), typeof(AuthProgressPopup));
        Routing.RegisterRoute(nameof(ReloginPage), typeof(ReloginPage));

        // Hides the splash window only after the shell has loaded, so it stays up through route
        // registration and first layout.
        Loaded += (_, _) => SplashWindow.Hide();
    }
}
