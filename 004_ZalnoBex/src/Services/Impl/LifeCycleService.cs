/*
 * Runs application start-up and shutdown steps by handing each one to injected services or static
 * helpers. The Setup methods point the config, credential and sync helpers at the same data
 * directory, and ResolveLoginAsync and RequestSync then read the stored token and config from
 * them. RequestSync and FinishSyncManagerAsync start and stop the same scheduled task by name. The
 * tray is created through Platforms and released through the tray service.
 */
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Service;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers;
using ZalnoBex.Views;


namespace ZalnoBex.Services.Impl
{
    public class LifeCycleService : ILifeCycleService
    {
        private readonly IEventBus _eventBus;
        private readonly IAppFolderSupplier _folderSupplier;
        private readonly IScheduledService _scheduledService;
        private readonly IRouterService _routerService;
        private readonly IAuthenticationService _authenticationService;
        private readonly ITrayService _trayService;

        public LifeCycleService(IEventBus eventBus, IAppFolderSupplier folderSupplier, IScheduledService scheduledService, IRouterService routerService, IAuthenticationService authenticationService, ITrayService trayService)
        {
            _eventBus = eventBus;
            _folderSupplier = folderSupplier;
            _scheduledService = scheduledService;
            _routerService = routerService;
            _authenticationService = authenticationService;
            _trayService = trayService;
        }

        public async Task FinishSyncManagerAsync()
        {
            // Stops the task by the same name that RequestSync starts, so the two names must stay
            // in step.
            await _scheduledService.StopAsync("DocumentDownloaderTask");

        }

        public void FinishTray()
        {
            _trayService.Dispose();
        }

        

        public async Task ResolveLoginAsync()
        {
            
            // A missing token sends the user to the authentication flow. A present token is
            // treated as an existing login without any further check here.
            if (CredentialManager.Token == null)
            {
                // The sign-out event is raised before navigation, so listeners clear state before
                // the authentication view appears.
                _eventBus.Event(new SignOutEvent());
                await _authenticationService.NavigateToAuthenticationAsync(false);
            }
            else
            {
                // Navigation finishes before the tray, login and silent printer-sync events are
                // raised, in that order.
                await _routerService.ChangeLocation<SettingsPage>();
                _eventBus.Event(new ToTrayEvent());
                _eventBus.Event(new LoginSuccessEvent());
                _eventBus.Event(new SynchronizePrintersSilentlyEvent(true, false));
            }
        }

        public void RequestUpdate()
        {
            _scheduledService.Start("UpdateTask");
        }

        public void RequestSync()
        {
            var config = ConfigManager.Config;
            //sync cannot be run without success login,and sync can be set on start false.
            if (CredentialManager.Token != null && config is { RunOnStart: true })
            {
                // A null config fails the property pattern, so nothing starts. Nothing starts
                // either when RunOnStart is false or no token is stored.
                _scheduledService.Start("DocumentDownloaderTask");
            }
        }

        public void SetupConfigManager()
        {
            // ConfigManager, CredentialManager and SyncHelper all use this one data directory.
            ConfigManager.Init(_folderSupplier.DataDirectory);
        }

        public void SetupCredentialManager()
        {
            CredentialManager.Init(_folderSupplier.DataDirectory);
        }

        public void SetupSyncHelper()
        {
            SyncHelper.SetConfigDir(_folderSupplier.DataDirectory, false);
        }

        public void SetupTray()
        {
            Platforms.CreateTray();
        }

        

        public Task MinimiseToTrayAsync()
        {
            // Unlike FinishTray, which disposes the tray service, this passes the tray transition
            // to Platforms and returns its task.
            return Platforms.ToTrayAsync();
        }
    }
}
