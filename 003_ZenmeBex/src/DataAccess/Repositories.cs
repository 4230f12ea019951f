using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZenmeBex.DataAccess;

/// <summary>
/// Installed printers, one entry per printer id and type.
/// </summary>
public interface IPrinterRepo
{
    Task<List<InstalledPrinter>> ListAllAsync();

    Task<InstalledPrinter?> GetAsync(int printerId);

    /// <summary>Reads the store once; changes are written by <see cref="IPrinterInstallSession.FinishSessionAsync"/>.</summary>
    Task<IPrinterInstallSession> BeginBulkOperationAsync();
}

public interface IPrinterInstallSession
{
    InstalledPrinter? GetInstalledPrinter(int printerId);

    IEnumerable<int> GetInstalledPrinterIds();

    void SavePrinter(InstalledPrinter printer);

    void DeletePrinter(InstalledPrinter printer);

    Task FinishSessionAsync();
}

/// <summary>
/// Installed printer drivers, one entry per driver id.
/// </summary>
public interface IPrintDriverRepo
{
    Task<List<InstalledDriver>> ListAllAsync();

    Task<IDriverInstallSession> BeginBulkOperationAsync();
}

public interface IDriverInstallSession
{
    bool IsDriverInstalled(Guid driverId);

    void SaveDriver(InstalledDriver driver);

    void DeleteDriver(InstalledDriver driver);

    Task FinishSessionAsync();
}

/// <summary>
/// Print jobs that could not be delivered because the destination refused access.
/// </summary>
public interface IFailedAccessRepo
{
    Task<List<FileUploadInfo>> ListAllAsync();

    /// <summary>Adds the job, or replaces the one with its input file.</summary>
    Task SaveAsync(FileUploadInfo info);

    Task DeleteAsync(FileUploadInfo info);
}
