/*
 * Puts a single notification-area icon on the Windows taskbar, shows balloon notifications through
 * it, and turns tray clicks and menu choices into event bus events or sign-in navigation. The
 * icon, its context menu and the initialization flag are static, so every instance of this class
 * drives the same icon. Initialize creates the icon once per process, SetMenuItems calls it lazily
 * before rebuilding the menu, and the SendMessage overloads do nothing until the icon exists.
 * Double-clicking the icon opens the portal when a user is logged in and otherwise starts
 * authentication.
 */
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Service;
using ZalnoBex.Event.Impl;
using ZalnoBex.Model;
using ZalnoBex.Model.Enum;
using ZalnoBex.Services;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Input;
using Command = Microsoft.Maui.Controls.Command;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using ICommand = System.Windows.Input.ICommand;
using WeakEventManager = Microsoft.Maui.WeakEventManager;

namespace ZalnoBex.WinUI;

[SupportedOSPlatform("Windows10.0.19041.0")]
public sealed class TrayService : ITrayService, IDisposable, IMessageService
{
    /// <summary>
    /// Attached to the icon as its ContextFlyout, so SetMenuItems only needs to replace this
    /// flyout's items for the popup menu to change.
    /// </summary>
    private static readonly MenuFlyout _taskbarMenu = new();
    private static TaskbarIcon? _taskbarIcon = null;
    /// <summary>
    /// Set before the icon is built, so a second call to Initialize returns at once even while the
    /// first is still creating it.
    /// </summary>
    private static bool _inited = false;

    private readonly ILogger<TrayService> _logger;
    private readonly IEventBus _eventBus;
    private readonly ILoginService _loginService;
    private readonly IAuthenticationService _authService;

    public TrayService(ILogger<TrayService> logger, IEventBus eventBus, ILoginService loginService, IAuthenticationService authService)
    {
        _logger = logger;
        _eventBus = eventBus;
        _loginService = loginService;
        _authService = authService;
    }

    public void Dispose()
    {
        // Disposes the static icon shared by all instances, not just state owned by this one.
        _taskbarIcon?.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Uses an empty title, and passes isHighPriority inverted into the notification options.
    /// </summary>
    public void SendMessage(string message, bool isHighPriority = false)
    {
        _taskbarIcon?.ShowNotification(
            "",
            message,
            NotificationIcon.None,
            null,
            false,
            true,
            !isHighPriority,
            true,
            null
        );
    }

    public void SendMessage(string message, string title, bool isHighPriority = false)
    {
        _taskbarIcon?.ShowNotification(
            title,
            message,
            NotificationIcon.None,
            null,
            false,
            true,
            !isHighPriority,
            true,
            null
        );
    }

    public void Initialize()
    {
        if (_inited)
        {
            return; // Already initialized, no need to do it again.
        }

        _inited = true;

        // Resolves the icon next to the running executable rather than against the working
        // directory, so launching from another folder still finds it.
        Icon icon = new(Path.Join(Path.GetDirectoryName(Environment.ProcessPath.AsSpan()), "Resources/AppIcon/trayicon.ico"));

        _taskbarIcon = new TaskbarIcon
        {
            Icon = icon,
            AccessKey = "TrayIcon",
            ToolTipText = "ZenmeBex Cloud Client",
            ContextMenuMode = ContextMenuMode.PopupMenu,
            PopupActivation = PopupActivationMode.LeftClick,
            NoLeftClickDelay = true,
            DoubleClickCommand = new AsyncRelayCommand(DoubleClick),
            ContextFlyout = _taskbarMenu,
            PopupPlacement = PlacementMode.Top
        };

        // Creates the icon immediately even though it is not placed in any XAML visual tree.
        _taskbarIcon.ForceCreate(true);
    }

    /// <summary>
    /// Runs as an AsyncRelayCommand, so exceptions are caught and logged here instead of escaping
    /// from the click.
    /// </summary>
    private async Task DoubleClick()
    {
        try
        {
            if (_loginService.IsLogged())
            {
                _eventBus.Event(new OpenOptimiCapturePortalEvent());
            }
            else
            {
                await _authService.NavigateToAuthenticationAsync(true);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unexpected error in double click handler");
        }
    }

    /// <summary>
    /// Replaces the whole menu on each call. An empty array leaves an empty menu, and the order of
    /// items matches the array.
    /// </summary>
    public void SetMenuItems(TrayMenuItem[] items)
    {
        if (_taskbarIcon == null)
        {
            Initialize(); // Create the taskbar icon if it doesn't exist.
        }

        var menuItems = _taskbarMenu.Items;
        menuItems.Clear();

        foreach (var item in items)
        {
            var menuItem = CreateMenuItemElement(item);
            menuItems.Add(menuItem);
        }
    }

    public MenuFlyoutItemBase CreateMenuItemElement(TrayMenuItem trayMenuItem)
    {
        if (trayMenuItem.IsSeparator)
        {
            return new MenuFlyoutSeparator();
        }

        // Most actions publish an event with a parameterless constructor through EventBusCommand.
        // Sign-in calls the authentication service directly, and synchronize and update build
        // their events with fixed arguments. Any other action yields a null command, so its item
        // is shown but does nothing when clicked.
        ICommand? cmd = trayMenuItem.Action switch
        {
            TrayMenuAction.OPEN_ZENMEBEX_PORTAL => new EventBusCommand<OpenOptimiCapturePortalEvent>(_eventBus),
            TrayMenuAction.PRINT_QUEUE => new EventBusCommand<PrintQueueEvent>(_eventBus),
            TrayMenuAction.SETTINGS => new EventBusCommand<SettingsEvent>(_eventBus),
            TrayMenuAction.SIGN_IN => new AsyncRelayCommand(HandleSignInEvent),
            TrayMenuAction.SIGN_OUT => new EventBusCommand<SignOutRequestEvent>(_eventBus),
            TrayMenuAction.ResetPrinters => new EventBusCommand<ResetPrintersEvent>(_eventBus),
            TrayMenuAction.SYNCHRONIZE_PRINTERS => new Command(() => _eventBus.Event(new SynchronizePrintersEvent(false, true))),
            TrayMenuAction.TERMINATE_APP => new EventBusCommand<TerminateAppEvent>(_eventBus),
            TrayMenuAction.UPDATE => new Command(() => _eventBus.Event(new UpdateEvent(true))),
            _ => null
        };

        return new MenuFlyoutItem { Text = trayMenuItem.Text, Command = cmd };
    }

    private async Task HandleSignInEvent()
    {
        try
        {
            await _authService.NavigateToAuthenticationAsync(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error login event handler");
        }
    }

    /// <summary>
    /// Publishes a fresh instance of T on every Execute and ignores the parameter. CanExecute
    /// always returns true, and nothing here raises CanExecuteChanged. Subscribers are held only
    /// weakly, so a menu item alone does not keep its handlers alive.
    /// </summary>
    private sealed class EventBusCommand<T> : ICommand where T : IEvent, new()
    {
        private readonly WeakEventManager _weakEventManager = new();
        private readonly IEventBus _eventBus;

        public EventBusCommand(IEventBus eventBus)
        {
            _eventBus = eventBus;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => _weakEventManager.AddEventHandler(value);
            remove => _weakEventManager.RemoveEventHandler(value);
        }

        public bool CanExecute(object? parameter)
        {
            return true;
        }

        public void Execute(object? parameter)
        {
            _eventBus.Event(new T());
        }
    }
}
