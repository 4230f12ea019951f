using Microsoft.Maui.Controls;
using ZalnoBex.Helpers;

namespace ZalnoBex.Services.Impl
{
    public sealed partial class RouterService
    {
        /// <summary>
        /// Goes to the Shell route of page T (its class name, as AppShell names its items) with the
        /// parameters; the window is brought forward first when moveToFront is set.
        /// </summary>
        private async Task NavigateCoreAsync<T>(bool moveToFront, IDictionary<string, object>? parameters)
        {
            var path = "//" + typeof(T).Name;
            await _navLock.WaitAsync();
            try
            {
                var shell = MainShell ?? throw new InvalidOperationException("App shell not initialized");
                if (moveToFront)
                {
                    Platforms.ToFront();
                    await SettleAfterShowAsync(shell);
                }

                LogNavigation(shell, path, moveToFront);
                await (parameters is null ? shell.GoToAsync(path) : shell.GoToAsync(path, parameters));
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
    }
}
