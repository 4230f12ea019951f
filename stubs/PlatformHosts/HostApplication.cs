// Stand-in for the platform's part of a MAUI app (what MAUI's WinUI / UIKit layer does): creates the
// Application with a handler, creates its windows (IApplication.CreateWindow, then IWindow.Created and
// Activated), opens and closes further windows when the app asks (the handler commands OpenWindow,
// CloseWindow, ActivateWindow, Terminate), raises the WinUI lifecycle events MauiProgram registers, and ends
// the main loop when the app quits or its last window closes.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.UI.Xaml;

namespace PlatformHosts;

internal sealed class HostApplication
{
    private readonly MainLoop _loop;
    private readonly IServiceProvider _services;
    private readonly List<MauiWinUIWindow> _windows = [];
    private IApplication? _application;

    public HostApplication(MainLoop loop, IServiceProvider services)
    {
        _loop = loop;
        _services = services;
    }

    public static HostApplication? Current { get; private set; }

    /// <summary>The platform windows, in the order they were opened.</summary>
    public IReadOnlyList<MauiWinUIWindow> Windows
    {
        get { lock (_windows) return [.. _windows]; }
    }

    public void Launch(IApplication application, string[] args)
    {
        Current = this;
        foreach (var service in _services.GetServices<IMauiInitializeScopedService>())
        {
            service.Initialize(_services);
        }

        _application = application;
        var handler = new HostApplicationHandler(this);
        handler.SetMauiContext(new MauiContext(_services));
        application.Handler = handler;

        TextScreen.Start(this, _loop);
        OpenWindow(null);
        InvokeLifecycle<WindowsLifecycle.OnLaunched>(d => d(MauiWinUIApplication.Current, new LaunchActivatedEventArgs(string.Join(' ', args))));
    }

    public void OpenWindow(IPersistedState? state)
    {
        EnsureMainThread();
        var application = _application!;
        var scope = _services.CreateScope();
        foreach (var service in scope.ServiceProvider.GetServices<IMauiInitializeScopedService>())
        {
            service.Initialize(scope.ServiceProvider);
        }
        var platformWindow = new MauiWinUIWindow(this);
        var services = new WindowServices(scope.ServiceProvider, platformWindow.ShowAlert);
        var context = new MauiContext(services);
        var activation = state is null ? new ActivationState(context) : new ActivationState(context, state);
        var window = application.CreateWindow(activation);

        var handler = new HostWindowHandler(platformWindow, scope);
        handler.SetMauiContext(context);
        window.Handler = handler;
        lock (_windows)
        {
            _windows.Add(platformWindow);
        }

        InvokeLifecycle<WindowsLifecycle.OnWindowCreated>(d => d(platformWindow));
        window.Created();
        platformWindow.Activate();
    }

    public void CloseWindow(IWindow window)
    {
        EnsureMainThread();
        if (window.Handler?.PlatformView is not MauiWinUIWindow platformWindow)
        {
            return;
        }

        platformWindow.Close();
        bool last;
        lock (_windows)
        {
            _windows.Remove(platformWindow);
            last = _windows.Count == 0;
        }
        if (last)
        {
            _loop.Stop();
        }
    }

    /// <summary>Makes this window the active one (the others are deactivated), as a click on it would.</summary>
    public void Activate(MauiWinUIWindow active)
    {
        foreach (var other in Windows)
        {
            if (other != active && other.VirtualWindow is { } w && IsActivated(w))
            {
                w.Deactivated();
            }
        }
        if (active.VirtualWindow is { } window && !IsActivated(window))
        {
            window.Activated();
            InvokeLifecycle<WindowsLifecycle.OnActivated>(d => d(active, new WindowActivatedEventArgs()));
        }
    }

    public static void Deactivate(MauiWinUIWindow window)
    {
        if (window.VirtualWindow is { } w && IsActivated(w))
        {
            w.Deactivated();
        }
    }

    public void Terminate()
    {
        if (!_loop.IsLoopThread)
        {
            _loop.TryEnqueue(Terminate);
            return;
        }
        foreach (var window in Windows)
        {
            window.Close();
        }
        lock (_windows)
        {
            _windows.Clear();
        }
        _loop.Stop();
    }

    /// <summary>Runs the action on the main thread: now when called there, else soon.</summary>
    public void OnMainThread(Action action)
    {
        if (_loop.IsLoopThread)
        {
            action();
        }
        else
        {
            _loop.TryEnqueue(action);
        }
    }

    /// <summary>Windows belong to the UI thread; touching one from another thread fails, as it does on the platform.</summary>
    public void EnsureMainThread()
    {
        if (!_loop.IsLoopThread)
        {
            throw new InvalidOperationException("A window was used from a thread other than the main (UI) thread.");
        }
    }

    private static bool IsActivated(IWindow window) => window is Microsoft.Maui.Controls.Window { IsActivated: true };

    private void InvokeLifecycle<TDelegate>(Action<TDelegate> invoke) where TDelegate : Delegate
        => _services.GetRequiredService<ILifecycleEventService>().InvokeEvents(typeof(TDelegate).Name, invoke);

    /// <summary>The window's services, with the platform's alert dialog for MAUI's DisplayAlert.</summary>
    private sealed class WindowServices(IServiceProvider inner, Func<Page, AlertArguments, Task<bool>> showAlert)
        : IServiceProvider, IKeyedServiceProvider
    {
        private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey)
            => serviceKey is DisplayAlertKey && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? showAlert
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
            => GetKeyedService(serviceType, serviceKey)
               ?? throw new InvalidOperationException($"No service for type '{serviceType}' with key '{serviceKey}'.");
    }
}

/// <summary>The application's platform handler: MAUI's Application reaches the platform through these commands
/// (Application.OpenWindow, CloseWindow, ActivateWindow, and Quit as "Terminate").</summary>
internal sealed class HostApplicationHandler : ElementHandler<IApplication, MauiWinUIApplication>
{
    private static readonly PropertyMapper<IApplication, HostApplicationHandler> Mapper = new(ElementMapper);

    private static readonly CommandMapper<IApplication, HostApplicationHandler> Commands = new(ElementCommandMapper)
    {
        [nameof(IApplication.OpenWindow)] = (h, _, arg) => h._host.OpenWindow((arg as OpenWindowRequest)?.State),
        [nameof(IApplication.CloseWindow)] = (h, _, arg) =>
        {
            if (arg is IWindow window)
            {
                h._host.CloseWindow(window);
            }
        },
        [nameof(IApplication.ActivateWindow)] = (_, _, arg) =>
        {
            if ((arg as IWindow)?.Handler?.PlatformView is MauiWinUIWindow window)
            {
                window.AppWindow.Show();
            }
        },
        ["Terminate"] = (h, _, _) => h._host.Terminate(),
    };

    private readonly HostApplication _host;

    public HostApplicationHandler(HostApplication host) : base(Mapper, Commands)
    {
        _host = host;
    }

    protected override MauiWinUIApplication CreatePlatformElement() => MauiWinUIApplication.Current;
}

/// <summary>A window's platform handler: shows the popups and the folder dialog that stubs/CommunityToolkit.Maui asks
/// for through the commands ShowPopup, ClosePopup (argument: the popup) and PickFolder (argument: the answer to
/// complete).</summary>
internal sealed class HostWindowHandler : ElementHandler<IWindow, MauiWinUIWindow>
{
    private static readonly PropertyMapper<IWindow, HostWindowHandler> Mapper = new(ElementMapper);

    private static readonly CommandMapper<IWindow, HostWindowHandler> Commands = new(ElementCommandMapper)
    {
        ["ShowPopup"] = (h, _, arg) => h._platformWindow.Show(arg!),
        ["ClosePopup"] = (h, _, arg) => h._platformWindow.Remove(arg!),
        ["PickFolder"] = (h, _, arg) =>
        {
            var answer = (TaskCompletionSource<string?>)arg!;
            var dialog = new FolderDialog(answer);
            h._platformWindow.Show(dialog);
            answer.Task.ContinueWith(_ => h._platformWindow.Remove(dialog), TaskScheduler.Default);
        },
    };

    private readonly MauiWinUIWindow _platformWindow;
    private readonly IServiceScope _scope;

    public HostWindowHandler(MauiWinUIWindow platformWindow, IServiceScope scope) : base(Mapper, Commands)
    {
        _platformWindow = platformWindow;
        _scope = scope;
    }

    protected override MauiWinUIWindow CreatePlatformElement() => _platformWindow;

    protected override void ConnectHandler(MauiWinUIWindow platformView)
    {
        base.ConnectHandler(platformView);
        platformView.VirtualWindow = VirtualView;
    }

    protected override void DisconnectHandler(MauiWinUIWindow platformView)
    {
        base.DisconnectHandler(platformView);
        _scope.Dispose();
    }
}

/// <summary>An open folder dialog: the person answers with a folder, or cancels.</summary>
internal sealed record FolderDialog(TaskCompletionSource<string?> Answer);

/// <summary>The platform view of a window's root page and of the page it shows (MAUI shows alerts only on pages that
/// have one); the screen draws nothing, so it maps nothing.</summary>
internal sealed class HostPageHandler : ViewHandler<IView, object>
{
    private static readonly PropertyMapper<IView, HostPageHandler> Mapper = new();

    public HostPageHandler(IMauiContext context) : base(Mapper)
    {
        SetMauiContext(context);
    }

    protected override object CreatePlatformView() => new();
}
