/*
 * Base for repositories that keep a list of entries in one JSON file. ListAllAsync reads the file
 * directly. A Session loads all entries into a dictionary by key, applies saves and deletes in
 * memory, and then rewrites the whole file when it finishes.
 */
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using ZenmeBex.Service.Impl;

namespace ZenmeBex.DataAccess;

/// <summary>
/// Keeps a list of entries in one JSON file under the data folder, keyed by the given selector.
/// </summary>
public abstract class BaseJsonRepo<TKey, T> where TKey : notnull
{
    private readonly string _filePath;
    private readonly Func<T, TKey> _keySelector;
    private readonly JsonTypeInfo<List<T>> _typeInfo;
    private readonly ILogger _logger;

    protected BaseJsonRepo(string name, IDataFolderProvider dataFolderProvider, ILoggerFactory loggerFactory,
        Func<T, TKey> keySelector, JsonTypeInfo<List<T>> typeInfo, ILogger systemLogger)
    {
        // Backslashes in the name become the platform separator. For example, "printers\installed"
        // becomes <data>/printers/installed.json on Unix.
        _filePath = Path.Join(dataFolderProvider.DataDirectory, name.Replace('\\', Path.DirectorySeparatorChar) + ".json");
        _keySelector = keySelector;
        _typeInfo = typeInfo;
        _logger = systemLogger;
    }

    private readonly FileSerializer _serializer = new();

    public Task<List<T>> ListAllAsync()
        => Task.FromResult(File.Exists(_filePath) ? _serializer.DeserializeFromFile(_filePath, _typeInfo) ?? [] : new List<T>());

    protected async Task<Session> BeginSessionAsync()
    {
        var entries = new Dictionary<TKey, T>();
        foreach (var entry in await ListAllAsync().ConfigureAwait(false))
            entries[_keySelector(entry)] = entry;
        return new Session(this, entries);
    }

    private Task SaveAsync(List<T> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        _serializer.SerializeToFile(_filePath, entries, _typeInfo);
        _logger.LogDebug("Saved {Count} entries to {FilePath}", entries.Count, _filePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The entries read at its start; its changes are written when it finishes.
    /// </summary>
    protected sealed class Session(BaseJsonRepo<TKey, T> repo, Dictionary<TKey, T> entries)
    {
        public IEnumerable<T> Entries => entries.Values;

        public bool Contains(TKey key) => entries.ContainsKey(key);

        /// <summary>
        /// Inserts the entry or replaces the one with the same key.
        /// </summary>
        public void Save(T entry) => entries[repo._keySelector(entry)] = entry;

        public void Delete(T entry) => entries.Remove(repo._keySelector(entry));

        /// <summary>
        /// Writes every entry, replacing the file's previous contents.
        /// </summary>
        public Task FinishSessionAsync() => repo.SaveAsync(entries.Values.ToList());
    }
}
