// Stand-in for the WinUI / Windows App SDK types the app touches: Microsoft.Maui.MauiWinUIApplication (its
// Current.Services), Microsoft.Maui.MauiWinUIWindow (AppWindow, WindowHandle), Microsoft.UI.Windowing
// (AppWindow with Show/Hide/IsVisible/Presenter, OverlappedPresenter), the Microsoft.UI.Xaml base types the
// lifecycle events pass, Microsoft.UI.Xaml.Controls.Control with Padding and Microsoft.UI.Xaml.Thickness.
// A window here is shown in text by the screen (TextScreen) while it is visible.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.UI.Windowing;
using PlatformHosts;

namespace Microsoft.Maui
{
    /// <summary>The running platform application. Here the one host is the UIKit-style application delegate,
    /// so Current hands on <see cref="IPlatformApplication.Current"/>.</summary>
    public class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        private static MauiWinUIApplication? _current;
        private readonly IPlatformApplication _platformApplication;

        private MauiWinUIApplication(IPlatformApplication platformApplication)
        {
            _platformApplication = platformApplication;
        }

        public static MauiWinUIApplication Current
        {
            get
            {
                var platformApplication = IPlatformApplication.Current
                    ?? throw new InvalidOperationException("No platform application is running.");
                if (_current?._platformApplication != platformApplication)
                {
                    _current = new MauiWinUIApplication(platformApplication);
                }
                return _current;
            }
        }

        public IServiceProvider Services => _platformApplication.Services;

        public IApplication Application => _platformApplication.Application;
    }

    /// <summary>The platform window of one MAUI window.</summary>
    public class MauiWinUIWindow : Microsoft.UI.Xaml.Window
    {
        private static int _lastHandle;
        private readonly HostApplication _host;
        private readonly List<object> _overlays = [];

        internal MauiWinUIWindow(HostApplication host)
        {
            _host = host;
            Number = Interlocked.Increment(ref _lastHandle);
            WindowHandle = Number;
            AppWindow = new AppWindow(this);
        }

        public IntPtr WindowHandle { get; }

        public AppWindow AppWindow { get; }

        internal int Number { get; }

        internal IWindow? VirtualWindow { get; set; }

        internal bool IsClosed { get; private set; }

        /// <summary>Popups, alerts and folder dialogs over the page, the last one on top.</summary>
        internal object? TopOverlay
        {
            get { lock (_overlays) return _overlays.LastOrDefault(); }
        }

        internal void Show(object overlay)
        {
            lock (_overlays)
            {
                _overlays.Add(overlay);
            }
        }

        internal void Remove(object overlay)
        {
            lock (_overlays)
            {
                _overlays.Remove(overlay);
            }
        }

        internal Task<bool> ShowAlert(Page page, AlertArguments alert)
        {
            Show(alert);
            alert.Result.Task.ContinueWith(_ => Remove(alert), TaskScheduler.Default);
            return alert.Result.Task;
        }

        /// <summary>Shows the window and makes it the active one.</summary>
        internal void Activate()
        {
            _host.EnsureMainThread();
            AppWindow.IsVisible = true;
            _host.Activate(this);
            TextScreen.Changed(this);
        }

        internal void Close()
        {
            if (IsClosed)
            {
                return;
            }
            IsClosed = true;
            AppWindow.IsVisible = false;
            HostApplication.Deactivate(this);
            VirtualWindow?.Destroying();
            TextScreen.Changed(this);
        }

        internal void Hide()
        {
            _host.EnsureMainThread();
            AppWindow.IsVisible = false;
            HostApplication.Deactivate(this);
            TextScreen.Changed(this);
        }
    }
}

namespace Microsoft.UI.Xaml
{
    public class Application
    {
    }

    public class Window
    {
    }

    public sealed class WindowActivatedEventArgs
    {
    }

    public sealed class LaunchActivatedEventArgs(string arguments)
    {
        public string Arguments { get; } = arguments;
    }

    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class Control
    {
        public Thickness Padding { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    // Imported by MauiProgram, nothing of it is called.
    internal static class NamespaceMarker;
}

namespace Microsoft.Windows.ApplicationModel.Resources
{
    // Imported by MauiProgram, nothing of it is called.
    internal static class NamespaceMarker;
}

namespace Microsoft.UI.Windowing
{
    public sealed class AppWindow
    {
        private readonly Microsoft.Maui.MauiWinUIWindow _window;

        internal AppWindow(Microsoft.Maui.MauiWinUIWindow window)
        {
            _window = window;
        }

        public bool IsVisible { get; internal set; }

        public AppWindowPresenter Presenter { get; } = new OverlappedPresenter();

        /// <summary>Shows the window and activates it.</summary>
        public void Show()
        {
            if (!_window.IsClosed)
            {
                _window.Activate();
            }
        }

        /// <summary>Hides the window; it is not shown (printed) until shown again.</summary>
        public void Hide() => _window.Hide();
    }

    public class AppWindowPresenter
    {
    }

    public enum OverlappedPresenterState
    {
        Minimized,
        Restored,
    }

    public sealed class OverlappedPresenter : AppWindowPresenter
    {
        public OverlappedPresenterState State { get; private set; } = OverlappedPresenterState.Restored;

        public void Restore() => State = OverlappedPresenterState.Restored;
    }
}
