using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess.JsonContext;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.DataAccess.Impl;

/// <summary>
/// Based on file system access. Access is not synchronized locally.
/// </summary>
public sealed class JsonPrintDriverRepo : BaseJsonRepo<Guid, InstalledDriver>, IPrintDriverRepo
{
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="iDataFolderProvider">The data folder provider to use.</param>
    /// <param name="iLoggerFactory">The logger for logging execution.</param>
    /// <param name="iSystemLogger">The system logger to use.</param>
    /// <exception cref="ArgumentNullException">If a parameter is null.</exception>
    public JsonPrintDriverRepo(IDataFolderProvider iDataFolderProvider, ILoggerFactory iLoggerFactory,
        ILogger<JsonPrintDriverRepo> iSystemLogger)
        : base("printers\\drivers", iDataFolderProvider, iLoggerFactory, t => t.Id,
            InstalledDriverListJsonContext.Default.ListInstalledDriver, iSystemLogger)
    {
        // The base constructor receives this factory before the check runs here. Entries are keyed
        // by the driver Guid and kept under the "printers\drivers" subpath, next to the printer
        // store in "printers\printers".
        _loggerFactory = iLoggerFactory ?? throw new ArgumentNullException(nameof(iLoggerFactory));
    }

    public async Task<IDriverInstallSession> BeginBulkOperationAsync()
        => new DriverSession(await BeginSessionAsync().ConfigureAwait(false));

    private sealed class DriverSession(Session session) : IDriverInstallSession
    {
        public bool IsDriverInstalled(Guid driverId) => session.Contains(driverId);

        public void SaveDriver(InstalledDriver driver) => session.Save(driver);

        public void DeleteDriver(InstalledDriver driver) => session.Delete(driver);

        public Task FinishSessionAsync() => session.FinishSessionAsync();
    }
}
