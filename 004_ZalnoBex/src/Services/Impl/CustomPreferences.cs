/*
 * Preferences live in one JSON tree held in memory, loaded once by the constructor. Every public
 * call runs under a single lock, and Set, Remove and Clear rewrite the whole file after changing
 * the tree. Each shared name is a nested object under the root, and a null shared name maps to the
 * empty-string key. Values are stored as System.Text.Json nodes and deserialized to the requested
 * type on reading.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;
using ZenmeBex.Service;

namespace ZalnoBex.Services.Impl;

/// <summary>
/// The app's preferences, kept as JSON in preferences.json under the app's data directory (one
/// object per shared name), so that they outlive the process.
/// </summary>
public sealed class CustomPreferences : IPreferences
{
    private readonly object _sync = new();
    private readonly string _file;
    private readonly JsonObject _root;

    public CustomPreferences(IAppFolderSupplier folderSupplier)
    {
        _file = Path.Join(folderSupplier.DataDirectory, "preferences.json");
        // If the file's top-level JSON is not an object, the root starts empty; text that is not
        // JSON at all makes Parse throw.
        _root = File.Exists(_file) ? JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? new() : new();
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_sync)
        {
            return Section(sharedName, false)?.ContainsKey(key) == true;
        }
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_sync)
        {
            if (Section(sharedName, false)?.Remove(key) == true)
            {
                Save();
            }
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_sync)
        {
            _root.Remove(sharedName ?? string.Empty);
            Save();
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_sync)
        {
            Section(sharedName, true)![key] = JsonSerializer.SerializeToNode(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_sync)
        {
            var node = Section(sharedName, false)?[key];
            // A value set to null is stored as a JSON null, which reads back as a null node, so
            // Get returns defaultValue for it.
            return node is null ? defaultValue : node.Deserialize<T>() ?? defaultValue;
        }
    }

    private JsonObject? Section(string? sharedName, bool create)
    {
        var name = sharedName ?? string.Empty;
        if (_root[name] is JsonObject section)
        {
            return section;
        }

        // With create, a missing section, or a non-object value under that name, is replaced by a
        // new empty object; reads never add to the tree.
        return create ? (JsonObject)(_root[name] = new JsonObject()) : null;
    }

    private void Save()
    {
        // The tree is written to a temporary file and then moved over the real one, so a write
        // that fails midway leaves the previous file intact.
        var temp = _file + ".tmp";
        File.WriteAllText(temp, _root.ToJsonString());
        File.Move(temp, _file, true);
    }
}
