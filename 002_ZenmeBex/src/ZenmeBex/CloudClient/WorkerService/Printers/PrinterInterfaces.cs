using ZenmeBex.Ipc.Server;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;

namespace ZenmeBex.CloudClient.WorkerService.Printers;

/// <summary>The printer sync of each connected user: begun, recorded, then committed or abandoned.</summary>
internal interface IServicePrinterSyncCoordinator
{
    void Begin(ConnectedUserInfo user);

    void RecordInstalled(ConnectedUserInfo user, InstalledPrinter printer);

    /// <summary>Returns the printers that no user keeps any more, for removal from the system.</summary>
    Task<IReadOnlyList<InstalledPrinter>> CommitAsync(ConnectedUserInfo user, IReadOnlyCollection<int> keptPrinterIds,
        CancellationToken cancellationToken = default);

    void Abandon(ConnectedUserInfo user);
}

internal interface ISystemPrinterManagerFactory
{
    ISystemPrinterManager Create(string cloudHostname);
}

/// <summary>Which users own which installed printers.</summary>
internal interface IPrinterOwnershipStore
{
    Task<IPrinterOwnershipSession> BeginAsync();
}

internal interface IPrinterOwnershipSession
{
    void AddOwner(int printerId, string owner);

    /// <summary>False when other owners remain.</summary>
    bool RemoveOwner(int printerId, string owner);

    IReadOnlyList<int> GetOwnedBy(string owner);

    Task FinishAsync();
}
