/*
 * Checks for a newer client by asking the cloud for the latest version string and comparing it
 * with this program's assembly version. The result is stored as UpdateStatus. A newer version is
 * always announced on the event bus as a message event. The up-to-date and failure messages are
 * published only when the user asked for the check. An exception thrown during the check is logged
 * and not rethrown to the caller.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Model.Impl;
using ZenmeBex.Service;

namespace ZalnoBex.Services.Impl
{
    /// <summary>
    /// Asks the cloud for the newest client version, keeps whether an update is available and tells
    /// the user about a newer version, or that the client is up to date when the user asked.
    /// </summary>
    public class WindowsUpdateService : IUpdateService
    {
        private readonly ILogger<WindowsUpdateService> _logger;
        private readonly ICloudClientFactory _cloudClientFactory;
        private readonly ISingletonStore<UpdateStatus> _updateStatusStore;
        private readonly IEventBus _eventBus;

        public WindowsUpdateService(ILogger<WindowsUpdateService> logger, ICloudClientFactory cloudClientFactory, ISingletonStore<UpdateStatus> updateStatusStore, IEventBus eventBus)
        {
            _logger = logger;
            _cloudClientFactory = cloudClientFactory;
            _updateStatusStore = updateStatusStore;
            _eventBus = eventBus;
        }

        public async Task CheckUpdateIsAvailable(bool isRequestedByUser)
        {
            try
            {
                using var client = _cloudClientFactory.CreateAuthenticatedClient();
                var latest = await client.ClientVersion.GetLatestVersionAsync();
                // GetEntryAssembly can return null, and then the executing assembly's version is
                // used instead.
                var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version!;
                var isNewer = Version.TryParse(latest, out var latestVersion) && latestVersion > current;
                _logger.LogInformation("Client version {Current}, newest {Latest}", current, latest);

                // The status is written even when there is no update, so a true status left by an
                // earlier check is cleared.
                await _updateStatusStore.Accept(new UpdateStatus { Update = isNewer });
                if (isNewer)
                {
                    _eventBus.Event(new MessageEvent($"A new version of the client is available: {latest}.", "Update"));
                }
                else if (isRequestedByUser)
                {
                    _eventBus.Event(new MessageEvent("The client is up to date.", "Update"));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update check failed");
                if (isRequestedByUser)
                {
                    _eventBus.Event(new MessageEvent("The update check failed.", "Update", true));
                }
            }
        }
    }
}
