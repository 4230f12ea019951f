/*
 * Turns print outcomes into log entries and event-bus messages. NotifySuccess and NotifyError
 * always log first and only then check the notification options, so turning a notification off
 * still keeps its log entry. NotifySilentRetry only logs and publishes nothing. The options are
 * read through CurrentValue on each call, so reloaded configuration applies to later
 * notifications.
 */
using System;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenmeBex.ConfigSections;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Enum;

namespace ZenmeBex.Print;

/// <summary>
/// This class provides us with platform independent notification support by sending notification
/// events over the event bus. It is a central point to change notification delivery or just logging
/// for e.g. if the notification should not be shown for a reason.
/// </summary>
public class PrintJobNotifier : IPrintJobNotifier
{
    private readonly ILogger<PrintJobNotifier> _logger;
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Read on every notification rather than cached, so the disable flags follow configuration
    /// reloads.
    /// </summary>
    private readonly IOptionsMonitor<NotificationsConfigSection> _optionsMonitor;

    public PrintJobNotifier(ILogger<PrintJobNotifier> logger, IEventBus eventBus,
        IOptionsMonitor<NotificationsConfigSection> optionsMonitor)
    {
        _logger = logger;
        _eventBus = eventBus;
        _optionsMonitor = optionsMonitor;
    }

    public void NotifySuccess(IPrintSessionInfo item)
    {
        var printerServerInfo = item.PrinterServerInfo;
        var printerName = printerServerInfo.Name;
        // The same scope text is used in both the log entry and the user message.
        var printerScope = ScopeHelper.ToMessage(printerServerInfo.DestinationType);
        var jobName = item.FileInfo.DisplayName;

        _logger.LogInformation("PRINT SUCCESS; TARGET: {PrinterScope}; PRINTER: {PrinterName}; FILE: {JobName}",
            printerScope, printerName, jobName);


        // The success log entry has already been written at this point; only the bus message is
        // skipped.
        if (_optionsMonitor.CurrentValue.DisablePrintSuccessNotification) return;


        // Each field goes on its own line of the message text.
        var message = $"PRINT SUCCESS\nTARGET: {printerScope}\nPRINTER: {printerName}\nJOB NAME: {jobName}";

        _eventBus.Event(new MessageEvent(message, true));
    }

    public void NotifyError(IPrintSessionInfo item, Exception exception)
    {
        var printerServerInfo = item.PrinterServerInfo;
        var printerName = printerServerInfo.Name;
        var printerScope = ScopeHelper.ToMessage(printerServerInfo.DestinationType);
        var jobName = item.FileInfo.DisplayName;

        _logger.LogError(exception, "PRINT ERROR; TARGET: {PrinterScope}; PRINTER: {PrinterName}; FILE: {JobName}",
            printerScope, printerName, jobName);


        if (_optionsMonitor.CurrentValue.DisablePrintErrorNotification) return;

        // Only the exception message goes to the user; the full exception with its stack trace
        // goes to the error log.
        var message = $"PRINT ERROR\nTARGET: {printerScope}\nPRINTER: {printerName}\nJOB NAME: {jobName}" +
                      $"\nREASON: {exception.Message}";

        _eventBus.Event(new MessageEvent(message, true));
    }

    /// <summary>
    /// Marks the method as used for JetBrains code analysis, which suppresses unused-member
    /// warnings when no direct caller is visible.
    /// </summary>
    [UsedImplicitly]
    public void NotifySilentRetry(Exception exception)
    {
        _logger.LogError(exception, "Failed to upload file to ZenmeBex Cloud server");
    }
}
