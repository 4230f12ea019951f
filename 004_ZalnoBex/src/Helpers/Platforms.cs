/*
 * Hides the app's first MAUI window to the tray or brings it to the front on WinUI, and starts the
 * tray service. Hiding first awaits navigation to the settings page, logging any exception instead
 * of passing it on. Showing moves the window, shows it, restores it if minimized, then asks Win32
 * for focus.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Windowing;
using ZalnoBex.Services;
using ZalnoBex.Views;
using PInvoke;
using ServiceProvider = ZalnoBex.Services.ServiceProvider;

namespace ZalnoBex.Helpers;

/// <summary>
/// プラットフォーム固有の処理とユーティリティメソッドを含むヘルパークラス
/// </summary>
public static class Platforms
{
    /// <summary>
    /// カスタムプロトコルスキーム名
    /// </summary>
    internal const string CustomSchemeName = "com.zenmebex.zalnobex";

    /// <summary>
    /// カスタムプロトコルスキーム (末尾の ":" を含む完全なスキーム文字列)
    /// </summary>
    internal const string CustomScheme = CustomSchemeName + ":";

    internal static async Task OnMainWindowClosing()
    {
        try
        {
            if (ServiceProvider.GetService<IRouterService>() is { } router)
            {
                await router.ChangeLocation<SettingsPage>();
            }
        }
        catch (Exception e)
        {
            var logger = ServiceProvider.GetService<ILogger<App>>();
            logger.LogError(e, "Error in OnMainWindowClosing");
        }
    }

    /// <summary>
    /// Acts only on Windows[0]; with no current application the returned task is already complete.
    /// </summary>
    public static Task ToTrayAsync() =>
        Application.Current is { } app
            ? ToTrayAsync(app.Windows[0])
            : Task.CompletedTask;

    public static void ToFront()
    {
        if (Application.Current is { } app)
        {
            ToFront(app.Windows[0]);
        }
    }

    public static void CreateTray()
    {
        var trayService = ServiceProvider.GetService<ITrayService>();
        trayService?.Initialize();
    }

    internal static async Task ToTrayAsync(Window window)
    {
        // Navigation is awaited first, so the window hides only after it finishes or its error is
        // logged.
        await OnMainWindowClosing();
        if (window.Handler?.PlatformView is MauiWinUIWindow winUIWindow)
        {
            winUIWindow.AppWindow.Hide();
        }
    }

    internal static void ToFront(Window window)
    {
        // The position is set before the native view check, so it applies even when the method
        // returns early.
        window.X = 100;
        window.Y = 100;
        if (window.Handler?.PlatformView is not MauiWinUIWindow winUIWindow)
        {
            return;
        }

        var appWindow = winUIWindow.AppWindow;
        appWindow.Show();

        // A minimized overlapped window is restored so it is not left minimized after Show.
        if (appWindow.Presenter is OverlappedPresenter overlappedPresenter &&
            overlappedPresenter.State == OverlappedPresenterState.Minimized)
        {
            overlappedPresenter.Restore();
        }

        User32.SetForegroundWindow(winUIWindow.WindowHandle);
    }

    public static bool? IsWindowVisible(Window? window)
    {
        if (window?.Handler?.PlatformView is not MauiWinUIWindow winUIWindow)
        {
            // Null means the window or its WinUI view is missing, unlike false for a hidden
            // window.
            return null;
        }

        return winUIWindow.AppWindow.IsVisible;
    }
}
