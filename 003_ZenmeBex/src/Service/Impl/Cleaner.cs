/*
 * Deletes files and directories without letting failures escape: a missing path is logged as a
 * warning, and any file-system exception is caught and logged as an error. DeleteFileSystemEntry
 * handles a path of either kind.
 */
using Microsoft.Extensions.Logging;

namespace ZenmeBex.Service.Impl;

public class Cleaner(ILogger<Cleaner> logger) : ICleaner
{
    public void DeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else
            {
                logger.LogWarning("Attempted to delete nonexisting path: {Path}", path);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete file {Path}", path);
        }
    }

    public void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // Recursive, so a non-empty directory is removed together with all its contents.
                Directory.Delete(path, true);
            }
            else
            {
                logger.LogWarning("Attempted to delete nonexisting path: {Path}", path);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete directory {Path}", path);
        }
    }

    public void DeleteFileSystemEntry(string path)
    {
        // A null or empty path is rejected before touching the file system, so it gets its own
        // warning rather than the nonexistent-path one.
        if (string.IsNullOrEmpty(path))
        {
            logger.LogWarning("Attempted to delete empty path.");
            return;
        }

        try
        {
            // Files are checked first, and a path that is neither a file nor a directory falls
            // through to the warning.
            if (File.Exists(path))
            {
                File.Delete(path);
                logger.LogDebug("Deleted file: {Path}", path);
            }
            else if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                logger.LogDebug("Deleted directory: {Path}", path);
            }
            else
            {
                logger.LogWarning("Attempted to delete nonexisting path: {Path}", path);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to delete file system entry {Path}", path);
        }
    }
}
