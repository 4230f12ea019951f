namespace ZenmeBex.Service;

/// <summary>
/// Shows the user a notification.
/// </summary>
public interface IMessageService
{
    void SendMessage(string message, bool isHighPriority = false);

    void SendMessage(string message, string title, bool isHighPriority = false);
}
