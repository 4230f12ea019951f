using ZenmeBex.Event;

namespace ZalnoBex.Event.Impl;

/// <summary>The app has started; its window does not exist yet.</summary>
public class StartEvent : IEvent
{
}

/// <summary>The app's main window exists.</summary>
public class AfterStartEvent : IEvent
{
}

/// <summary>The app is ending.</summary>
public class EndEvent : IEvent
{
}

public class LoginSuccessEvent : IEvent
{
}

public class SignOutEvent : IEvent
{
}

public class SubmitCodeEvent : IEvent
{
}

public class CancelCodeEvent : IEvent
{
}

public class ReloginEvent : IEvent
{
}

public class ToTrayEvent : IEvent
{
}

public class TrayOnLoginEvent : IEvent
{
}

public class CloseLogoutPageEvent : IEvent
{
}

public class ClosePrintQueuePageEvent : IEvent
{
}

public class PrintQueueEvent : IEvent
{
}

public class OpenOptimiCapturePortalEvent : IEvent
{
}

public class SettingsEvent : IEvent
{
}

public class SaveSettingsEvent : IEvent
{
}

public class CancelSettingsEvent : IEvent
{
}

public class RefreshScanWorkflowsEvent : IEvent
{
}

public class StartDownloadingEvent : IEvent
{
}

/// <summary>A notification that the configuration was saved.</summary>
public class SaveConfigSuccessEvent : ZenmeBex.Event.Impl.MessageEvent
{
    public SaveConfigSuccessEvent() : base("Settings saved.")
    {
    }
}

/// <summary>A notification that the configuration could not be saved.</summary>
public class SaveConfigFailedEvent : ZenmeBex.Event.Impl.MessageEvent
{
    public SaveConfigFailedEvent() : base("Settings could not be saved.", true)
    {
    }
}

/// <summary>Goes to the route it is given.</summary>
public class RouteEvent(string route) : IRouteEvent
{
    public string Route { get; } = route;
}

/// <summary>Asks the user to sign in again after the cloud refused the token.</summary>
public class ReloginDialogEvent : IRouteEvent
{
    public string Route => "//ReloginPage";
}

/// <summary>Removes every printer and installs them again, on the synchronisation page.</summary>
public class ResetPrintersEvent : IRouteEvent
{
    public string Route => "//SynchronizationPage";
}

/// <summary>
/// Asks for a printer synchronisation on its page. Sign-in, re-login and start enable sync and
/// skip the cloud's schedule (true, false); the tray checks the schedule (false, true).
/// </summary>
public class SynchronizePrintersEvent(bool setSyncEnabled = true, bool checkScheduledFlag = false, bool manualTrigger = true)
    : IRouteEvent, IPrinterSyncEvent
{
    public string Route => "//SynchronizationPage";

    public bool SetSyncEnabled { get; } = setSyncEnabled;

    public bool CheckScheduledFlag { get; } = checkScheduledFlag;

    public bool IsSilentSync { get; } = !manualTrigger;
}
