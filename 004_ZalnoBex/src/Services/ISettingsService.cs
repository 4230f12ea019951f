/*
 * Groups settings-page operations such as initializing, refreshing flows, saving configuration and
 * downloading.
 */
namespace ZalnoBex.Services;

public interface ISettingsService
{
    void ForceUpdate();
    Task InitSettingsPage();
    Task RefreshFlows();
    void UpdateRunButton();
    void SaveConfig();
    Task StartDownloading();
}
