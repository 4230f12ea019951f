/*
 * Application lifecycle steps: setting up the tray, config, credential manager and sync helper,
 * resolving login, requesting sync or update, and minimising to the tray.
 */
using System.Threading.Tasks;

namespace ZalnoBex.Services
{
    public interface ILifeCycleService
    {
        Task FinishSyncManagerAsync();

        void FinishTray();

        Task ResolveLoginAsync();

        void RequestSync();

        void RequestUpdate();

        void SetupCredentialManager();

        void SetupConfigManager();

        void SetupSyncHelper();

        void SetupTray();

        Task MinimiseToTrayAsync();
    }
}
