// Stand-in for PInvoke.User32 (the PInvoke.User32 package): SetForegroundWindow brings the host window with that
// handle to the front, which the screen shows by printing it again.
namespace PInvoke;

public static class User32
{
    public static bool SetForegroundWindow(IntPtr hWnd)
    {
        var host = PlatformHosts.HostApplication.Current;
        var window = host?.Windows.FirstOrDefault(w => w.WindowHandle == hWnd);
        if (host is null || window is null || window.IsClosed || !window.AppWindow.IsVisible)
        {
            return false;
        }
        host.OnMainThread(window.Activate);
        return true;
    }
}
