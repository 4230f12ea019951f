using ZenmeBex.Sdk.Models;

namespace ZenmeBex.CloudClient.WorkerService.Installer;

/// <summary>Installs a cloud printer driver into the system's driver store.</summary>
internal interface IPrinterDriverInstaller
{
    Task Install(Driver printerDriver, CancellationToken cancellationToken = default);
}
