// Stand-in for the maker's SDK: file-system helpers of the scanned-document download.
namespace ZenmeBex.JobSync.Core.Helpers;

public static class PathUtils
{
    /// <summary>
    /// Makes the folder (and its parents) unless it exists; false when it can't be made: an
    /// invalid or relative path, a file in the way, no permission.
    /// </summary>
    public static bool TryCreateDir(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            return false;

        try
        {
            Directory.CreateDirectory(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
