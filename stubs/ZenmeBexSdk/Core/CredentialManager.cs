// Stand-in for the maker's SDK: keeps the signed-in token, cloud address and device id in a file
// under the data directory given to Init, so that a later start still finds them.
namespace ZenmeBex.JobSync.Core;

using System.Text.Json;
using ZenmeBex.Sdk.Models;

public static class CredentialManager
{
    private sealed class Stored
    {
        public Uri? BaseUri { get; set; }
        public OAuth2Token? Token { get; set; }
        public string? DeviceIdentifier { get; set; }
    }

    private static readonly object Sync = new();
    private static string? _file;
    private static Stored _stored = new();

    public static OAuth2Token? Token => _stored.Token;
    public static Uri BaseUri => _stored.BaseUri ?? new Uri("https://localhost");
    public static string? DeviceIdentifier => _stored.DeviceIdentifier;

    public static void Init(string dataDirectory)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(dataDirectory);
            _file = Path.Combine(dataDirectory, "credentials.json");
            _stored = File.Exists(_file) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file)) ?? new() : new();
        }
    }

    public static void SaveCredentials(Uri baseUri, OAuth2Token token, string? deviceIdentifier)
    {
        lock (Sync)
        {
            _stored = new Stored { BaseUri = baseUri, Token = token, DeviceIdentifier = deviceIdentifier };
            Save();
        }
    }

    public static void ClearToken()
    {
        lock (Sync)
        {
            _stored.Token = null;
            Save();
        }
    }

    private static void Save()
    {
        if (_file != null)
            File.WriteAllText(_file, JsonSerializer.Serialize(_stored));
    }
}
