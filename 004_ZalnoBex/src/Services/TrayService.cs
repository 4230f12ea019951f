/*
 * Puts a status-bar item with an icon on the macOS menu bar and builds its menu from TrayMenuItem
 * data. Initialize must run before SetMenuItems, because it creates the status item that the menu
 * attaches to.
 */
using ZalnoBex.Binding;
using ZalnoBex.Model;

namespace ZalnoBex.Services;

public class TrayService : ITrayService
{
    private ZalnoBex.Binding.NSStatusItem _nsStatusBarItem;

    public void Dispose()
    {
    }

    public void Initialize()
    {
        NSStatusBar statusBar = NSStatusBar.RUNTIME_INSTANCE.SystemStatusBar;
        // Length -1 is passed as given to the native status item factory.
        _nsStatusBarItem = statusBar.StatusItemWithLength(-1);
        _nsStatusBarItem.DoubleAction = NSCallbackBinding.DoubleClickSelector;
        var button = _nsStatusBarItem.Button;
        string url = System.IO.Path.Join(Foundation.NSBundle.MainBundle.BundlePath, "Contents/Resources/trayicon.png");
        // The image is loaded from the bundle's Resources folder and marked as a template image.
        button.Image = new AppKit.NSImage(url)
        {
            Template = true
        };
    }

    /// <summary>
    /// Each call builds a new NSMenu and replaces the previous one completely.
    /// </summary>
    public void SetMenuItems(TrayMenuItem[] items)
    {
        var menu = new NSMenu();

        foreach (var item in items)
        {
            NSMenuItem nsItem = CreateMenuItem(item);
            menu.AddItem(nsItem);
        }
        _nsStatusBarItem.Menu = menu;
    }

    private static NSMenuItem CreateMenuItem(TrayMenuItem item)
    {
        if (item.IsSeparator)
        {
            return NSMenuItem.SeparatorItem;
        }

        // Every item targets the shared callback instance. A null Text becomes the title
        // "PLACEHOLDER".
        return new NSMenuItem
        {
            Action = NSCallbackBinding.GetSelector(item.Action),
            Target = NSCallbackBinding.Instance,

            Title = new Foundation.NSString(item.Text ?? "PLACEHOLDER")
        };
    }
}
