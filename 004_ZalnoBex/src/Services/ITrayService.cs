using ZalnoBex.Model;

namespace ZalnoBex.Services;

/// <summary>
/// Owns the native tray icon and its context menu. Identical layout on Android
/// (status bar notification icon + per-row notifications) and Windows (H.NotifyIcon
/// tray icon + flyout). The UI layer is not aware of any of that.
/// </summary>
public interface ITrayService : IDisposable
{
    /// <summary>
    /// Call once before SetMenuItems; the instance is disposable because it owns native tray
    /// resources.
    /// </summary>
    void Initialize();
    void SetMenuItems(TrayMenuItem[] items);
}
