/*
 * Result of a printer sync. Ok and Error build the two outcomes, and four lists, empty by default,
 * carry per-printer and per-driver details.
 */
namespace ZenmeBex.Ipc.Models;

public sealed class PrinterSyncAck
{
    /// <summary>
    /// Ok returns the same instance on every read.
    /// </summary>
    public static PrinterSyncAck Ok { get; } = new()
    {
        Success = true,
    };

    public static PrinterSyncAck Error(string message) => new()
    {
        Success = false,
        ErrorMessage = message,
    };

    public bool Success { get; init; }

    public string? ErrorMessage { get; init; }

    public List<string> RemovedPrinters { get; init; } = [];

    public List<string> PrinterErrors { get; init; } = [];

    public List<Guid> InstalledDriverIds { get; init; } = [];

    public List<string> PrunedDrivers { get; init; } = [];
}
