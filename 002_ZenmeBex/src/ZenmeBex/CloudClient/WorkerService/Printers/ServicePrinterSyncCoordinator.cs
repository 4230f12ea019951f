using System.Collections.Concurrent;
using ZenmeBex.DataAccess;
using ZenmeBex.Ipc.Server;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.CloudClient.WorkerService.Printers;

/// <summary>
/// Commits a machine-wide printer set on behalf of whichever user
/// connects. A new connection's set replaces the previous one and every
/// printer no longer claimed loses that user as an owner; a shared
/// printer survives while any other user still owns it. The commit
/// lock keeps two users' connections — which arrive concurrently — from
/// interleaving against the stores' per-operation sessions.
/// </summary>
internal sealed class ServicePrinterSyncCoordinator : IServicePrinterSyncCoordinator
{
    private readonly IPrinterRepo _printerRepo;
    private readonly IPrinterOwnershipStore _ownershipStore;
    private readonly ILogger<ServicePrinterSyncCoordinator> _logger;

    private readonly SemaphoreSlim _commitLock = new(1, 1);
    private readonly ConcurrentDictionary<
        string,
        List<InstalledPrinter>
    > _pending = new();

    public ServicePrinterSyncCoordinator(
        IPrinterRepo printerRepo,
        IPrinterOwnershipStore ownershipStore,
        ILogger<ServicePrinterSyncCoordinator> logger)
    {
        _printerRepo = printerRepo;
        _ownershipStore = ownershipStore;
        _logger = logger;
    }

    public void Begin(ConnectedUserInfo user)
    {
        // Starting a sync again for the same user drops any printers recorded earlier but not yet
        // committed.
        _pending[Key(user)] = [];
    }

    public void RecordInstalled(ConnectedUserInfo user, InstalledPrinter printer)
    {
        // The pending lists may be reached from several calls at once, so adds and the commit's
        // take-out share one lock. If Begin was skipped, a new list is created here.
        lock (_pending)
        {
            _pending.GetOrAdd(Key(user), _ => new List<InstalledPrinter>()).Add(printer);
        }
    }

    public async Task<IReadOnlyList<InstalledPrinter>> CommitAsync(ConnectedUserInfo user, IReadOnlyCollection<int> keptPrinterIds, CancellationToken cancellationToken = default)
    {
        var ownerSid = Key(user);
        // The pending set is taken out before the commit lock is acquired, so records made after this
        // point go to a later commit.
        List<InstalledPrinter>? installed;
        lock (_pending)
        {
            _pending.TryRemove(ownerSid, out installed);
        }
        installed ??= [];

        var orphaned = new List<InstalledPrinter>();
        // Only one commit runs at a time, because the two store sessions must not interleave with
        // another user's sessions.
        await _commitLock.WaitAsync(cancellationToken);

        try
        {
            var printerSession = await _printerRepo.BeginBulkOperationAsync();
            var ownershipSession = await _ownershipStore.BeginAsync();
            foreach (var printer in installed)
            {
                printerSession.SavePrinter(printer);
                ownershipSession.AddOwner(printer.ServerInfo.Id, ownerSid);
            }

            // Everything this user owned that isn't part of the new set
            // drops them as an owner; a printer that becomes ownerless is
            // deleted so the service doesn't keep serving a print queue
            // nobody uses.
            foreach (var id in ownershipSession.GetOwnedBy(ownerSid))
            {
                // A printer is deleted only when this user was its last owner. The code reads
                // RemoveOwner returning false as meaning other owners remain.
                if (keptPrinterIds.Contains(id) || !ownershipSession.RemoveOwner(id, ownerSid))
                {
                    continue;
                }

                var printer = printerSession.GetInstalledPrinter(id);
                if (printer is not null)
                {
                    orphaned.Add(printer);
                    printerSession.DeletePrinter(printer);
                }
            }

            // Ownership is finished before printers. An exception before this point leaves both
            // sessions unfinished.
            await ownershipSession.FinishAsync();
            await printerSession.FinishSessionAsync();
        }
        finally
        {
            _commitLock.Release();
        }

        _logger.LogInformation(
            "Printer sync committed for {User}: {Installed} kept, {Removed} released",
            user.Username, keptPrinterIds.Count, orphaned.Count);
        // Returns the deleted printers so the caller can remove them from the system.
        return orphaned;
    }

    public void Abandon(ConnectedUserInfo user)
    {
        _pending.TryRemove(Key(user), out _);
    }

    /// <summary>
    /// The user's identifier string is the key, and it is also stored as the printer owner.
    /// </summary>
    private static string Key(ConnectedUserInfo user) => user.IdentifierString;
}
