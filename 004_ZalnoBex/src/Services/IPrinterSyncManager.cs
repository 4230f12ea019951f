namespace ZalnoBex.Services;

/// <summary>
/// Installs the cloud's printers for this workstation, removes them and resets them. The three
/// operations run one at a time; sync stays disabled until <see cref="EnableSync"/>.
/// </summary>
public interface IPrinterSyncManager
{
    /// <summary>Allows syncs again after the start or a sign-out.</summary>
    void EnableSync();

    /// <summary>Cancels the running sync, if any.</summary>
    void CancelSync();

    /// <summary>
    /// Installs the printers the cloud lists for this workstation and removes the others.
    /// <paramref name="checkScheduledFlag"/> lets the cloud answer that nothing is due;
    /// <paramref name="isSilentSync"/> keeps that answer off the synchronization page.
    /// </summary>
    Task SynchronizePrintersAsync(bool checkScheduledFlag, bool isSilentSync);

    /// <summary>Removes every installed printer; signing out also disables sync.</summary>
    Task UninstallPrintersAsync(bool isSigningOut);

    /// <summary>Removes every printer and installs them again.</summary>
    Task ResetPrintersAsync();
}
