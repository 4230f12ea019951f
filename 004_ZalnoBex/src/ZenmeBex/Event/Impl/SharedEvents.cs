using ZalnoBex.Helpers.Impl;
using ZenmeBex.Print;

namespace ZenmeBex.Event.Impl;

/// <summary>Asks the user to confirm the sign-out on the logout page.</summary>
public class SignOutRequestEvent : IRouteEvent
{
    public string Route => "//LogoutPage";
}

/// <summary>Asks for a printer synchronisation without showing its page.</summary>
public class SynchronizePrintersSilentlyEvent(bool setSyncEnabled, bool checkScheduledFlag) : IPrinterSyncEvent
{
    public bool SetSyncEnabled { get; } = setSyncEnabled;

    public bool CheckScheduledFlag { get; } = checkScheduledFlag;

    public bool IsSilentSync => true;
}

/// <summary>A job whose printer or destination is unavailable, for the user to decide on.</summary>
public class ForceUnavailableEvent(PrintQueueItem item, IUnavailableJobResolver resolver) : IEvent
{
    public PrintQueueItem Item { get; } = item;

    public IUnavailableJobResolver Resolver { get; } = resolver;
}
