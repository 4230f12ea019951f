/*
 * Holds four flags; each true value turns off one kind of print or printer sync notification.
 */
namespace ZenmeBex.ConfigSections;

/// <summary>Which print notifications the user turned off.</summary>
public sealed class NotificationsConfigSection
{
    public bool DisablePrintSuccessNotification { get; set; }

    public bool DisablePrintErrorNotification { get; set; }

    public bool DisablePrinterSyncErrorNotifications { get; set; }

    public bool DisablePrinterSyncFailedNotification { get; set; }
}
