/*
 * Checks three model pieces: credentials saved by CredentialManager are read back after it is
 * initialised again on the same directory, InstalledPrinter.VersionEquals tracks the spooler's
 * driver id, and PrintersSynchronizationLock makes a second Lock wait until Unlock.
 */
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Tests;

public class ModelTests
{
    [Fact]
    public void AppContextFollowsCredentialsSavedByAnEarlierStart()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        CredentialManager.Init(dir);
        CredentialManager.SaveCredentials(new Uri("https://cloud.test"), new OAuth2Token { AccessToken = "t", ExpiresAt = DateTimeOffset.MaxValue }, "device");

        // A second Init on the same directory is treated as a later start; the base URI and device
        // identifier checked next must survive it.
        CredentialManager.Init(dir);

        Assert.Equal(new Uri("https://cloud.test"), new ZenmeBex.Model.Impl.AppContext().BaseUri);
        Assert.Equal("device", CredentialManager.DeviceIdentifier);
    }

    [Fact]
    public void VersionEqualsComparesDriverAgainstLocalInfo()
    {
        var spooler = new PrintSpooler { Id = 1, Name = "P", Driver = new Driver { Id = Guid.NewGuid() } };
        var local = new InstalledPrinterLocalInfo(spooler.Driver.Id, "d", null, "P", InstalledPrinterType.VirtualSpooler, false, null);
        var printer = new InstalledPrinter(spooler, local);

        Assert.True(printer.VersionEquals(spooler));
        // Only the driver id changes; a new Guid alone is enough to make VersionEquals return
        // false.
        spooler.Driver = new Driver { Id = Guid.NewGuid() };
        Assert.False(printer.VersionEquals(spooler));
    }

    [Fact]
    public async Task SynchronizationLockWaitsForUnlock()
    {
        var syncLock = new PrintersSynchronizationLock();
        await syncLock.Lock();
        var second = syncLock.Lock();
        // 200 ms gives the second Lock time to complete if it did not wait for the first holder.
        await Task.Delay(200);
        Assert.False(second.IsCompleted);
        syncLock.Unlock();
        await second.WaitAsync(TimeSpan.FromSeconds(5));
        // After Unlock the waiting caller takes the lock, so it is still reported as locked.
        Assert.True(syncLock.IsLocked);
    }
}
