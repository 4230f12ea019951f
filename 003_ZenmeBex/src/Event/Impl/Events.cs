namespace ZenmeBex.Event.Impl;

/// <summary>A message for the user, shown as a notification.</summary>
public class MessageEvent : IEvent
{
    public MessageEvent(string message, string? title = null, bool isUrgent = false)
    {
        Message = message;
        Title = title;
        IsUrgent = isUrgent;
    }

    public MessageEvent(string message, bool isUrgent) : this(message, null, isUrgent)
    {
    }

    public string Message { get; }

    public string? Title { get; }

    public bool IsUrgent { get; }
}

/// <summary>Asks for the scanned documents to be downloaded.</summary>
public class DownloadDocumentsEvent : IEvent
{
}

/// <summary>Asks for an update check.</summary>
public class UpdateEvent(bool isRequestedByUser) : IEvent
{
    public bool IsRequestedByUser { get; } = isRequestedByUser;
}
