namespace ZenmeBex.Data;

/// <summary>The path of a downloaded file.</summary>
public sealed record DownloaderResult(string Path);
