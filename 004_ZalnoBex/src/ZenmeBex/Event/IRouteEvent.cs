namespace ZenmeBex.Event;

/// <summary>An event that sends the main window to the absolute Shell route it carries.</summary>
public interface IRouteEvent : IEvent
{
    string Route { get; }
}

/// <summary>An event that asks for a printer synchronisation, and how it runs.</summary>
public interface IPrinterSyncEvent : IEvent
{
    bool SetSyncEnabled { get; }

    bool CheckScheduledFlag { get; }

    bool IsSilentSync { get; }
}
