/*
 * Three event callbacks, each generic over the event type so one class can be registered for any
 * event, and each forwarding to a single service: a notification, the portal opened in the
 * browser, or the app's information logged. Only the portal callback awaits, so only it catches
 * and logs its own failures.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Service;
using ZenmeBex.Services;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Shows the message of the event as a notification.
    /// </summary>
    public class MessageCallback<T> : ICallback<T> where T : MessageEvent
    {
        private readonly IMessageService _messageService;

        public MessageCallback(IMessageService messageService)
        {
            _messageService = messageService;
        }

        public void Callback(T eventObj)
        {
            // A null title picks the overload without one; any title, even an empty one, is passed
            // on.
            if (eventObj.Title is null)
            {
                _messageService.SendMessage(eventObj.Message, eventObj.IsUrgent);
            }
            else
            {
                _messageService.SendMessage(eventObj.Message, eventObj.Title, eventObj.IsUrgent);
            }
        }
    }

    /// <summary>
    /// Opens the signed-in cloud's portal in the browser.
    /// </summary>
    public class OpenOptimiCapturePortalCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILogger<OpenOptimiCapturePortalCallback<T>> _logger;
        private readonly IOpenWebPageService _openWebPageService;

        public OpenOptimiCapturePortalCallback(ILogger<OpenOptimiCapturePortalCallback<T>> logger, IOpenWebPageService openWebPageService)
        {
            _logger = logger;
            _openWebPageService = openWebPageService;
        }

        /// <summary>
        /// The bus's try/catch only sees the part that runs before the first await yields, so this
        /// catch is the only handler for a failure to open the page.
        /// </summary>
        public async void Callback(T eventObj)
        {
            try
            {
                await _openWebPageService.OpenWebPage(CredentialManager.BaseUri.ToString());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to open the portal");
            }
        }
    }

    /// <summary>
    /// Writes the app's information to the log.
    /// </summary>
    public class LogInfoCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly IInfoService _infoService;

        public LogInfoCallback(IInfoService infoService)
        {
            _infoService = infoService;
        }

        public void Callback(T eventObj)
        {
            _infoService.LogAppInfo();
        }
    }
}
