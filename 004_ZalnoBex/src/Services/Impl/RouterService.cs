/*
 * Performs Shell navigation on the main thread, marshalling calls made from other threads. Route
 * takes an absolute route string and serializes those navigations with a semaphore. It brings the
 * window to the front and skips navigating when the path is already current. Otherwise it yields
 * once to the dispatcher and then calls Shell.GoToAsync. The generic Route and ChangeLocation
 * overloads marshal to NavigateCoreAsync the same way, passing moveToFront as true or false. Route
 * failures are logged and announced through a MessageEvent rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZalnoBex.Helpers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace ZalnoBex.Services.Impl
{
    public sealed partial class RouterService : IRouterService, IDisposable
    {
        /// <summary>
        /// Single-slot semaphore so an absolute navigation waits for any in-progress one before
        /// reading the current location.
        /// </summary>
        private readonly SemaphoreSlim _navLock = new(1, 1);
        private readonly ILogger<RouterService> _logger;
        private readonly IEventBus _eventBus;
        public RouterService(ILogger<RouterService> logger, IEventBus eventBus)
        {
            _logger = logger;
            _eventBus = eventBus;
        }

        public void Dispose()
        {
            _navLock.Dispose();
        }

        public Task Route(string routeUrl)
        {
            return MainThread.IsMainThread
                ? RouteToAbsolutePathAsync(routeUrl)
                : MainThread.InvokeOnMainThreadAsync(() => RouteToAbsolutePathAsync(routeUrl));
        }

        public Task Route<T>() where T : ContentPage => NavigateAsync<T>(true);

        public Task Route<T>(IDictionary<string, object> parameters) where T : ContentPage => NavigateAsync<T>(true, parameters);

        public Task ChangeLocation<T>() where T : ContentPage => NavigateAsync<T>(false);
        public Task ChangeLocation<T>(IDictionary<string, object> parameters) where T : ContentPage => NavigateAsync<T>(false, parameters);

        private Task NavigateAsync<T>(bool moveToFront, IDictionary<string, object>? parameters = null)
            => MainThread.IsMainThread
                ? NavigateCoreAsync<T>(moveToFront, parameters)
                : MainThread.InvokeOnMainThreadAsync(() => NavigateCoreAsync<T>(moveToFront, parameters));

        /// <summary>
        /// Null when there is no window or when its page is not a Shell.
        /// </summary>
        private static Shell? MainShell => App.Window?.Page as Shell;

        private async Task RouteToAbsolutePathAsync(string path)
        {
            await _navLock.WaitAsync();
            try
            {
                // Throwing here lands in the catch below, so an uninitialized shell is reported
                // like any other navigation failure.
                var shell = MainShell ?? throw new InvalidOperationException("App shell not initialized");

                Helpers.Platforms.ToFront();

                // Compares against the raw current location string; an identical path still brings
                // the window forward but does not navigate.
                if (path != shell.CurrentState.Location.OriginalString)
                {
                    await SettleAfterShowAsync(shell);

                    LogNavigation(shell, path, true);
                    await shell.GoToAsync(path);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, path);
            }
            finally
            {
                _navLock.Release();
            }
        }

        /// <summary>
        /// Queues an empty action on the shell's dispatcher and awaits it, so work already queued
        /// on that dispatcher runs before GoToAsync.
        /// </summary>
        private static Task SettleAfterShowAsync(Shell shell)
        {
            return shell.Dispatcher.DispatchAsync(() => { });
        }

        private void LogNavigation(Shell shell, string path, bool moveToFront)
        {
            // The guard avoids evaluating the window-visibility check when debug logging is off.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug(
                    "Navigating {From} -> {To} (moveToFront={MoveToFront}, windowVisible={WindowVisible})",
                    shell.CurrentState.Location.OriginalString, path, moveToFront, Platforms.IsWindowVisible(shell.Window));
            }
        }

        private void HandleException(Exception ex, string path)
        {
            _logger.LogError(ex, "Navigation to {Route} failed.", path);
            _eventBus.Event(new MessageEvent("Failed to change active page", true));
        }
    }
}
