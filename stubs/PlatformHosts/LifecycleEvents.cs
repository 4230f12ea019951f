// Stand-in for MAUI's WinUI lifecycle events (Microsoft.Maui.LifecycleEvents on Windows): AddWindows and the
// OnActivated / OnLaunched / OnWindowCreated events MauiProgram registers. The host raises them as WinUI does:
// OnLaunched once the first window exists, OnWindowCreated for each window, OnActivated when a window is activated.
namespace Microsoft.Maui.LifecycleEvents;

public interface IWindowsLifecycleBuilder : ILifecycleBuilder
{
}

public static class WindowsLifecycle
{
    public delegate void OnActivated(Microsoft.UI.Xaml.Window window, Microsoft.UI.Xaml.WindowActivatedEventArgs args);

    public delegate void OnLaunched(Microsoft.UI.Xaml.Application application, Microsoft.UI.Xaml.LaunchActivatedEventArgs args);

    public delegate void OnWindowCreated(Microsoft.UI.Xaml.Window window);
}

public static class WindowsLifecycleExtensions
{
    public static ILifecycleBuilder AddWindows(this ILifecycleBuilder builder, Action<IWindowsLifecycleBuilder> configureDelegate)
    {
        configureDelegate(new WindowsLifecycleBuilder(builder));
        return builder;
    }

    public static IWindowsLifecycleBuilder OnActivated(this IWindowsLifecycleBuilder lifecycle, WindowsLifecycle.OnActivated del)
        => lifecycle.On(nameof(WindowsLifecycle.OnActivated), del);

    public static IWindowsLifecycleBuilder OnLaunched(this IWindowsLifecycleBuilder lifecycle, WindowsLifecycle.OnLaunched del)
        => lifecycle.On(nameof(WindowsLifecycle.OnLaunched), del);

    public static IWindowsLifecycleBuilder OnWindowCreated(this IWindowsLifecycleBuilder lifecycle, WindowsLifecycle.OnWindowCreated del)
        => lifecycle.On(nameof(WindowsLifecycle.OnWindowCreated), del);

    private static IWindowsLifecycleBuilder On<TDelegate>(this IWindowsLifecycleBuilder lifecycle, string eventName, TDelegate del)
        where TDelegate : Delegate
    {
        lifecycle.AddEvent(eventName, del);
        return lifecycle;
    }

    private sealed class WindowsLifecycleBuilder(ILifecycleBuilder builder) : IWindowsLifecycleBuilder
    {
        public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate
            => builder.AddEvent(eventName, action);
    }
}
