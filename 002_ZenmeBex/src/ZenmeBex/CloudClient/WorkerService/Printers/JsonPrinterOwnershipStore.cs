/*
 * Persists the set of owning users for each printer id, as one JSON object in the data folder.
 * BeginAsync loads the file into memory. A session's changes reach disk only through FinishAsync,
 * which rewrites the whole file.
 */
using System.Text.Json;
using ZenmeBex.DataAccess;

namespace ZenmeBex.CloudClient.WorkerService.Printers;

/// <summary>Keeps the owners of each printer in printers/owners.json under the data folder.</summary>
internal sealed class JsonPrinterOwnershipStore(IDataFolderProvider dataFolderProvider) : IPrinterOwnershipStore
{
    private string FilePath => Path.Join(dataFolderProvider.DataDirectory, "printers", "owners.json");

    public async Task<IPrinterOwnershipSession> BeginAsync()
    {
        var owners = new Dictionary<int, HashSet<string>>();
        // A missing file starts an empty map.
        if (File.Exists(FilePath))
        {
            await using var stream = File.OpenRead(FilePath);
            // JSON null also leaves the empty map.
            owners = await JsonSerializer.DeserializeAsync<Dictionary<int, HashSet<string>>>(stream) ?? owners;
        }

        return new Session(this, owners);
    }

    private sealed class Session(JsonPrinterOwnershipStore store, Dictionary<int, HashSet<string>> owners) : IPrinterOwnershipSession
    {
        public void AddOwner(int printerId, string owner)
        {
            if (!owners.TryGetValue(printerId, out var set))
                owners[printerId] = set = [];
            // Owner names compare case-sensitively, as the set uses the default string comparer;
            // adding the same owner twice keeps one entry.
            set.Add(owner);
        }

        public bool RemoveOwner(int printerId, string owner)
        {
            if (!owners.TryGetValue(printerId, out var set))
                return true;
            set.Remove(owner);
            // Example: owners {alice, bob}. Removing alice leaves one owner and returns false.
            // Then removing bob empties the set, drops the entry and returns true.
            if (set.Count > 0)
                return false;
            owners.Remove(printerId);
            return true;
        }

        public IReadOnlyList<int> GetOwnedBy(string owner) => owners.Where(p => p.Value.Contains(owner)).Select(p => p.Key).ToList();

        public async Task FinishAsync()
        {
            // Creates the printers folder before the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
            await File.WriteAllTextAsync(store.FilePath, JsonSerializer.Serialize(owners));
        }
    }
}
