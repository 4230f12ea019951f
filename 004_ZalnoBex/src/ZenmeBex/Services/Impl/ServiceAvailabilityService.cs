/*
 * Checks whether the separate service answers by writing a Ping file into the ping folder and
 * waiting up to 30 seconds for that exact file to be deleted. Any exception counts as unavailable,
 * and a ping file that was not deleted is removed on exit.
 */
using ZenmeBex.Model.Impl;
using ZenmeBex.Service;

namespace ZenmeBex.Services.Impl;

public class ServiceAvailabilityService(IFileSerializer fileSerializer, IFolderSupplier folderSupplier)
    : IServiceAvailabilityService
{
    public bool IsServiceAvailable()
    {
        var pingFile = Path.Combine(folderSupplier.PingPath, $"{DateTime.Now:yyyyMMddhhmmssfff}.json");
        FileSystemWatcher? watcher = null;
        try
        {
            var waitHandle = new AutoResetEvent(false);

            watcher = new FileSystemWatcher(folderSupplier.PingPath);
            watcher.Deleted += (_, args) =>
            {
                if (args.FullPath == pingFile)
                    waitHandle.Set();
            };
            // Events are enabled before the file is written, so a deletion that happens right
            // after the write is not missed.
            watcher.EnableRaisingEvents = true;

            fileSerializer.SerializeToFile(pingFile, new Ping { Source = "ZenmeBex Cloud Client" });
            return waitHandle.WaitOne(TimeSpan.FromSeconds(30));
        }
        catch
        {
            return false;
        }
        finally
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            if (File.Exists(pingFile))
                File.Delete(pingFile);
        }
    }
}
