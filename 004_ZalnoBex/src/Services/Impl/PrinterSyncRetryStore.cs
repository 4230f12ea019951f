/*
 * Persists a PrinterSyncRetryInfo as one JSON file in the application cache directory, reading and
 * writing through the generated PrinterSyncJsonContext metadata; whether the file exists is itself
 * the signal callers test.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using ZenmeBex.JsonContext;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Service;

namespace ZalnoBex.Services.Impl
{
    /// <summary>
    /// Stores the printer sync retry counter as a JSON file in the cache directory. The caller owns
    /// the gating decision (exists/load/retry-limit) — this store is path + JSON only, no decisions.
    /// </summary>
    internal sealed class PrinterSyncRetryStore : IPrinterSyncRetryStore
    {
        private const string FileName = "printer-sync-retry-info.json";

        private readonly string _retryInfoPath;

        public PrinterSyncRetryStore(IAppFolderSupplier folderSupplier)
        {
            _retryInfoPath = Path.Join(folderSupplier.CacheDirectory, FileName);
        }

        /// <summary>
        /// Queries the file system on every read, so a deletion is seen immediately.
        /// </summary>
        public bool Exists => File.Exists(_retryInfoPath);

        public async ValueTask<PrinterSyncRetryInfo?> LoadAsync()
        {
            // A missing file yields null; content that is not valid JSON for the type makes
            // DeserializeAsync throw.
            if (!File.Exists(_retryInfoPath))
            {
                return null;
            }

            await using var fileStream = File.OpenRead(_retryInfoPath);
            return await JsonSerializer.DeserializeAsync(
                fileStream,
                PrinterSyncJsonContext.Default.PrinterSyncRetryInfo);
        }

        public async ValueTask SaveAsync(PrinterSyncRetryInfo retryInfo)
        {
            // FileMode.Create truncates an existing file, so each save replaces the previous
            // record instead of appending to it.
            await using var fileStream = File.Open(_retryInfoPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await JsonSerializer.SerializeAsync(
                fileStream,
                retryInfo,
                PrinterSyncJsonContext.Default.PrinterSyncRetryInfo);
        }

        public void Delete()
        {
            File.Delete(_retryInfoPath);
        }
    }
}
