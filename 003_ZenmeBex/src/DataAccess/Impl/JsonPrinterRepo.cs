using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess.JsonContext;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.DataAccess.Impl;

/// <summary>
/// Based on file system access. Access is not synchronized locally.
/// </summary>
public sealed class JsonPrinterRepo : BaseJsonRepo<JsonPrinterRepo.KeyStruct, InstalledPrinter>, IPrinterRepo
{
    /// <summary>Represents a struct to use for cache keys.</summary>
    public readonly struct KeyStruct
    {
        /// <summary>Constructor.</summary>
        /// <param name="printer">The printer from that to derive variables.</param>
        /// <exception cref="InvalidDataException">InvalidDataException</exception>
        public KeyStruct(InstalledPrinter printer)
            : this(printer.ServerInfo.Id, printer.LocalInfo.Type)
        {
        }

        /// <summary>Constructor.</summary>
        /// <param name="id">DB id of the printer.</param>
        /// <param name="type">Type of the printer.</param>
        /// <exception cref="InvalidDataException">InvalidDataException</exception>
        public KeyStruct(int id, InstalledPrinterType type)
        {
            Id = id;
            Type = type;
        }

        /// <summary>DB id of the printer.</summary>
        public int Id { get; }

        /// <summary>Type of the printer.</summary>
        public InstalledPrinterType Type { get; }
    }

    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Each printer is keyed by the pair of ID and PrinterType rather than by ID alone. The whole
    /// list is written through the source-generated List&lt;InstalledPrinter&gt; metadata.
    /// </summary>
    public JsonPrinterRepo(IDataFolderProvider iDataFolderProvider, ILoggerFactory iLoggerFactory, ILogger<JsonPrinterRepo> iSystemLogger)
        : base("printers\\printers", iDataFolderProvider, iLoggerFactory, t => new KeyStruct(t), InstalledPrinterListJsonContext.Default.ListInstalledPrinter, iSystemLogger)
    {
        // This null check runs only after the base constructor has already received the factory.
        // No argument other than the factory is checked in this constructor.
        _loggerFactory = iLoggerFactory ?? throw new ArgumentNullException(nameof(iLoggerFactory));
    }

    public async Task<InstalledPrinter?> GetAsync(int printerId)
        => (await ListAllAsync().ConfigureAwait(false)).FirstOrDefault(p => p.ServerInfo.Id == printerId);

    public async Task<IPrinterInstallSession> BeginBulkOperationAsync()
        => new PrinterSession(await BeginSessionAsync().ConfigureAwait(false));

    private sealed class PrinterSession(Session session) : IPrinterInstallSession
    {
        public InstalledPrinter? GetInstalledPrinter(int printerId)
            => session.Entries.FirstOrDefault(p => p.ServerInfo.Id == printerId);

        public IEnumerable<int> GetInstalledPrinterIds() => session.Entries.Select(p => p.ServerInfo.Id).ToList();

        public void SavePrinter(InstalledPrinter printer) => session.Save(printer);

        public void DeletePrinter(InstalledPrinter printer) => session.Delete(printer);

        public Task FinishSessionAsync() => session.FinishSessionAsync();
    }
}
