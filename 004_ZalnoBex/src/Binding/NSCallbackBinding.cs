/*
 * Turns native menu and status-item actions into app behaviour by exporting Objective-C methods
 * that a native object can call on a shared instance. GetSelector picks the selector for each
 * TrayMenuAction, and the Export attribute names link each selector to a method. Most methods
 * publish an event on the event bus. Hide, Show, Quit and Void act on NSApplicationBinding
 * directly, and sign-in goes through the authentication service. The event bus and authentication
 * service are taken from ServiceProvider.Current once, when Instance first builds the object, and
 * are then shared by every callback.
 */
using System.Runtime.InteropServices;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using ObjCRuntime;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers;
using ZalnoBex.Model.Enum;
using ZalnoBex.Services;
using ServiceProvider = ZalnoBex.Services.ServiceProvider;

namespace ZalnoBex.Binding;

/// <summary>
/// Derives from NSObject so that native menu items can hold an instance as their target and send it
/// the exported selectors.
/// </summary>
internal class NSCallbackBinding : NSObject
{
    private readonly IEventBus _eventBus;
    private readonly IAuthenticationService _authService;
    private static NSCallbackBinding? _instance;

    public NSCallbackBinding()
    {
        // Services are resolved only here, so ServiceProvider.Current must already be set up when
        // Instance is first read.
        var serviceProvider = ServiceProvider.Current;
        _eventBus = serviceProvider.GetService<IEventBus>();
        _authService = serviceProvider.GetService<IAuthenticationService>();
        
    }

    public static NSCallbackBinding Instance
    {
        get
        {
            // The instance is built on the first read of Instance and reused after that, so every
            // menu item targets the same object.
            if (_instance == null)
            {
                _instance = new NSCallbackBinding();   
            }

            return _instance;
        }
    }

    public static ObjCRuntime.Selector GetSelector(TrayMenuAction action)
    {
        // Eight actions have their own selector. Any other value falls to VoidSelector, and Void
        // calls Show.
        return action switch
        {
            TrayMenuAction.OPEN_ZENMEBEX_PORTAL => OpenOptimiCapturePortalSelector,
            TrayMenuAction.SETTINGS => SettingsSelector,
            TrayMenuAction.SIGN_IN => SignInSelector,
            TrayMenuAction.SIGN_OUT => SignOutSelector,
            TrayMenuAction.SYNCHRONIZE_PRINTERS => SynchronizePrintersSelector,
            TrayMenuAction.ResetPrinters => ResetPrintersSelector,
            TrayMenuAction.TERMINATE_APP => TerminateAppSelector,
            TrayMenuAction.PRINT_QUEUE => PrintQueueSelector,
            _ => VoidSelector
        };
    }
    
    /// <summary>
    /// Each string must match an Export name below, or the target has no method for the message it
    /// receives. For example, "settingsSelector" matches Settings, not a method named after the
    /// string.
    /// </summary>
    public static readonly Selector DoubleClickSelector = new("doubleClick");
    public static readonly Selector HideSelector = new("hide");
    public static readonly Selector OpenOptimiCapturePortalSelector = new("openOptimiCapturePortal");
    public static readonly Selector QuitSelector = new("quit");
    public static readonly Selector SettingsSelector = new("settingsSelector");
    public static readonly Selector ShowSelector = new("show");
    public static readonly Selector SignInSelector = new("signIn");
    public static readonly Selector SignOutSelector = new("signOut");
    public static readonly Selector SynchronizePrintersSelector = new("synchronizePrinters");
    public static readonly Selector ResetPrintersSelector = new("resetPrinters");
    public static readonly Selector TerminateAppSelector = new("terminateApp");
    public static readonly Selector PrintQueueSelector = new("printQueue");
    public static readonly Selector VoidSelector = new("void");
    
    /// <summary>
    /// Hides this instance.
    /// </summary>
    [Export("hide")]
    public void Hide()
    {
        // The task is not awaited, so Hide returns when HideAsync first yields, and the hide steps
        // run after that.
        HideAsync();
    }

    internal async Task HideAsync()
    {
        // The app is hidden and its activation policy changed only after OnMainWindowClosing
        // completes.
        await Platforms.OnMainWindowClosing();
        NSApplicationBinding shared = NSApplicationBinding.SharedApplication;
        shared.Hide();
        shared.SetActivationPolicy(1);
    }
    
    /// <summary>
    /// Opens the portal.
    /// </summary>
    [Export("openOptimiCapturePortal")]
    public void OpenOptimiCapturePortal()
    {
        _eventBus.Event(new OpenOptimiCapturePortalEvent());
    }

    /// <summary>
    /// Quit this instance.
    /// </summary>
    [Export("quit")]
    public void Quit()
    {
        NSApplicationBinding.SharedApplication.Terminate();
    }

    /// <summary>
    /// Opens the settings.
    /// </summary>
    [Export("settingsSelector")]
    public void Settings()
    {
        _eventBus.Event(new SettingsEvent());
    }

    /// <summary>
    /// Show this instance.
    /// </summary>
    [Export("show")]
    public void Show()
    {
        NSApplicationBinding shared = NSApplicationBinding.SharedApplication;
        // Show reverses Hide's steps in the opposite order: it sets the policy back to 0, then
        // unhides the app, then activates it.
        shared.SetActivationPolicy(0);
        shared.Unhide();
        shared.ActivateIgnoringOtherApps(false);
    }

    /// <summary>
    /// Signs this instance in.
    /// </summary>
    [Export("signIn")]
    public void SignIn()
    {
        _authService.NavigateToAuthenticationAsync(true);
    }

    /// <summary>
    /// Signs the user out.
    /// </summary>
    [Export("signOut")]
    public void SignOut()
    {
        _eventBus.Event(new SignOutRequestEvent());
    }

    /// <summary>
    /// Synchronizes the printers.
    /// </summary>
    [Export("synchronizePrinters")]
    public void SynchronizePrinters()
    {
        _eventBus.Event(new SynchronizePrintersEvent(false, true));
    }

    /// <summary>
    /// Resets the printers.
    /// </summary>
    [Export("resetPrinters")]
    public void ResetPrinters()
    {
        _eventBus.Event(new ResetPrintersEvent());
    }

    /// <summary>
    /// Terminates the application.
    /// </summary>
    [Export("terminateApp")]
    public void TerminateApp()
    {
        _eventBus.Event(new TerminateAppEvent());
    }

    /// <summary>
    /// Shows the print queue.
    /// </summary>
    [Export("printQueue")]
    public void PrintQueue()
    {
        _eventBus.Event(new PrintQueueEvent());
    }

    /// <summary>
    /// Shows the application.
    /// </summary>
    [Export("void")]
    public void Void()
    {
        // The "void" selector is the fallback from GetSelector, so an unmapped action shows the
        // app.
        Show();
    }

    /// <summary>
    /// Shows the portal, or the sign-in when the user is not logged in.
    /// </summary>
    [Export("doubleClick")]
    public void DoubleClick()
    {
        var loginService = ServiceProvider.GetService<ILoginService>();
        // If no login service is registered, the user is treated as not logged in and the sign-in
        // flow opens instead of the portal.
        if (loginService == null || !loginService.IsLogged())
        {
            _authService.NavigateToAuthenticationAsync(true);
        }
        else
        {
            _eventBus.Event(new OpenOptimiCapturePortalEvent());   
        }
    }
}
