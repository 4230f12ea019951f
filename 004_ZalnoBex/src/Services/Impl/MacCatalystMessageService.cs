using Foundation;
using Microsoft.Extensions.Logging;
using ZenmeBex.Service;
using UserNotifications;

namespace ZalnoBex.Services.Impl;

public class MacCatalystMessageService(ILogger<MacCatalystMessageService> logger) : IMessageService
{
    /// <summary>
    /// No title is passed, so the notification gets no subtitle.
    /// </summary>
    public void SendMessage(string message, bool isHighPriority = false)
    {
        SendMessage(message, null, isHighPriority);
    }

    public void SendMessage(string message, string title, bool isHighPriority = false)
    {
        // Authorization is requested on every send, and everything below runs later in the
        // callback. SendMessage returns before the notification is scheduled.
        UNUserNotificationCenter.Current.RequestAuthorization(UNAuthorizationOptions.Alert,
                (approved, err) =>
                {
                    if (!approved)
                    {
                        // If permission is denied, the message is dropped without any error.
                        return;
                    }

                    UNMutableNotificationContent content = new()
                    {
                        Title = "ZenmeBex Cloud Client",
                        Body = message
                    };

                    // A null or empty title leaves the subtitle unset, so only the fixed title and
                    // the body show.
                    if(!string.IsNullOrEmpty(title))
                    {
                        content.Subtitle = title;
                    }

                    // The interruption level is set only for high-priority messages on macOS 14 (Mac
                    // Catalyst 17) or later. Other cases keep the default level.
                    if (isHighPriority && (OperatingSystem.IsMacOSVersionAtLeast(14, 0) || OperatingSystem.IsMacCatalystVersionAtLeast(17, 0)))
                    {
                        /*
                           Some info about interruption level: (info from Google)
                           InterruptionLevel values
                           <table class="property" width="100%">
                           <tbody><tr id="line-2602">
                           <th width="155">Value</th>
                           <th>Description</th>
                           </tr>
                           <tr id="line-2604">
                           <td>passive</td>
                           <td>Indicates the presentation of the notification request doesn’t interrupt the user. Presentation will be delayed until the first time an interruption is allowed.</td>
                           </tr>
                           <tr id="line-2606">
                           <td>active</td>
                           <td>Indicates the presentation of the notification request happens at the default level of interruption. This is the default value.</td>
                           </tr>
                           <tr id="line-2608">
                           <td>timeSensitive</td>
                           <td>Indicates the presentation of the notification request is highly time sensitive and may be presented even in Do Not Disturb</td>
                           </tr>
                           <tr id="line-2610">
                           <td>critical</td>
                           <td>Indicates the presentation of the notification request is critical and should be presented immediately. System may play sound even if the system ringer switch is in the mute position.</td>
                           </tr>
                           </tbody></table>
                        */
                        // TimeSensitive2 is the native time-sensitive level; the binding's TimeSensitive has critical's value.
                        content.InterruptionLevel = UNNotificationInterruptionLevel.TimeSensitive2;
                    }

                    //fire immediately
                    var trigger = UNTimeIntervalNotificationTrigger.CreateTrigger(0.25, false);

                    // A fresh identifier for each request keeps a new notification from replacing
                    // a pending one with the same identifier.
                    var requestID = Guid.NewGuid().ToString();
                    var request = UNNotificationRequest.FromIdentifier(requestID, content, trigger);

                    UNUserNotificationCenter.Current.AddNotificationRequest(request,
                        (NSError? error) =>
                        {
                            // This runs asynchronously after scheduling, in a native callback where an
                            // exception would end the app, so the failure is logged.
                            if (error != null)
                            {
                                logger.LogError("Failed to schedule notification: {Error}", error);
                            }
                        });
                });
    }
}
