/*
 * Defines handler signatures matching FileSystemWatcher's change, create, delete, rename and error
 * events, so one implementation can serve a whole watcher.
 */
namespace ZenmeBex.CloudClient.WorkerService.WatcherEvents;

internal interface IWatcherEvents
{
    void OnChanged(object sender, FileSystemEventArgs e);

    void OnCreated(object sender, FileSystemEventArgs e);

    void OnDeleted(object sender, FileSystemEventArgs e);

    void OnRenamed(object sender, RenamedEventArgs e);

    void OnError(object sender, ErrorEventArgs e);
}
