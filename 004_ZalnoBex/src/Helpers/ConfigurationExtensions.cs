namespace ZalnoBex.Helpers;

using Microsoft.Extensions.Options;
using Microsoft.Maui.ApplicationModel;

public static class ConfigurationExtensions
{
    /// <summary>
    /// Registers a change listener for dispatching callbacks to the main thread. Callbacks are dispatched asynchronously.
    /// </summary>
    public static IDisposable AddMainThreadChangeListener<T>(this IOptionsMonitor<T> optionsMonitor, Action<T> callback)
    {
        return optionsMonitor.OnChange(settings => {
            // The callback runs after OnChange returns, on the main thread, so it must not rely on
            // running synchronously with the change.
            MainThread.BeginInvokeOnMainThread(() => callback(settings));
        });
    }
}
