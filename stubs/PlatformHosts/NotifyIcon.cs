// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon and ContextMenuMode, and the Microsoft.UI.Xaml.Controls menu types
// the tray builds (MenuFlyout, MenuFlyoutItem, MenuFlyoutItemBase, MenuFlyoutSeparator, Primitives.PlacementMode).
// NotificationIcon, PopupActivationMode and MouseEvent come from the served H.NotifyIcon package.
// The tray icon is shown in text by the screen (TextScreen): its menu, numbered, whenever it changes, and its
// notifications.
using System.Collections.ObjectModel;
using System.Windows.Input;
using H.NotifyIcon.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using PlatformHosts;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;

namespace H.NotifyIcon
{
    public enum ContextMenuMode
    {
        PopupMenu,
    }

    public sealed class TaskbarIcon : IDisposable
    {
        public System.Drawing.Icon? Icon { get; set; }

        public string? AccessKey { get; set; }

        public string? ToolTipText { get; set; }

        public ContextMenuMode ContextMenuMode { get; set; }

        public PopupActivationMode PopupActivation { get; set; } = PopupActivationMode.RightClick;

        public bool NoLeftClickDelay { get; set; }

        public ICommand? DoubleClickCommand { get; set; }

        public MenuFlyout? ContextFlyout { get; set; }

        public PlacementMode PopupPlacement { get; set; }

        internal bool IsCreated { get; private set; }

        /// <summary>Creates the icon in the notification area, without a XAML tree around it.</summary>
        public void ForceCreate(bool enablesEfficiencyMode = true)
        {
            if (IsCreated)
            {
                return;
            }
            IsCreated = true;
            TextScreen.TrayCreated(this);
        }

        public void ShowNotification(
            string title,
            string message,
            NotificationIcon icon = NotificationIcon.None,
            System.Drawing.Icon? customIcon = null,
            bool largeIcon = false,
            bool sound = true,
            bool respectQuietTime = true,
            bool realtime = false,
            TimeSpan? timeout = null)
        {
            if (IsCreated)
            {
                TextScreen.Notify(title, message, icon);
            }
        }

        /// <summary>Removes the icon from the notification area.</summary>
        public void Dispose()
        {
            if (IsCreated)
            {
                IsCreated = false;
                TextScreen.TrayRemoved(this);
            }
        }

        /// <summary>A mouse action on the icon: opens the menu when the action matches <see cref="PopupActivation"/>;
        /// a double click also runs <see cref="DoubleClickCommand"/>.</summary>
        internal bool Click(MouseEvent mouseEvent)
        {
            if (mouseEvent == MouseEvent.IconDoubleClick && DoubleClickCommand?.CanExecute(null) == true)
            {
                DoubleClickCommand.Execute(null);
            }
            return ContextFlyout is not null && mouseEvent.IsMatch(PopupActivation);
        }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class MenuFlyout
    {
        public IList<MenuFlyoutItemBase> Items { get; } = new ObservableCollection<MenuFlyoutItemBase>();
    }

    public class MenuFlyoutItemBase : Control
    {
    }

    public class MenuFlyoutItem : MenuFlyoutItemBase
    {
        public string Text { get; set; } = "";

        public ICommand? Command { get; set; }
    }

    public class MenuFlyoutSeparator : MenuFlyoutItemBase
    {
    }
}

namespace Microsoft.UI.Xaml.Controls.Primitives
{
    public enum PlacementMode
    {
        Top,
    }
}
