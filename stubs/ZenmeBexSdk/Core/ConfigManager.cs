// Stand-in for the maker's SDK: keeps the scanned-document download settings in a file under
// the directory given to Init.
namespace ZenmeBex.JobSync.Core;

using System.Text.Json;

public class SyncConfiguration
{
    public string? DirectoryPath { get; set; }
    public int? WorkflowId { get; set; }
    public string? Password { get; set; }
    public bool SaveMetadata { get; set; }
    public bool DeleteJobs { get; set; }
    public bool RunOnStart { get; set; }
}

public static class ConfigManager
{
    private static string? _file;

    public static SyncConfiguration? Config { get; private set; }

    public static void Init(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        _file = Path.Combine(dataDirectory, "sync-config.json");
        Config = File.Exists(_file) ? JsonSerializer.Deserialize<SyncConfiguration>(File.ReadAllText(_file)) : null;
    }

    public static void SaveConfig(SyncConfiguration config)
    {
        Config = config;
        if (_file != null)
            File.WriteAllText(_file, JsonSerializer.Serialize(config));
    }

    public static void ClearConfig()
    {
        Config = null;
        if (_file != null)
            File.Delete(_file);
    }
}
