using System;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess.JsonContext;
using ZenmeBex.PrinterManagement;

namespace ZenmeBex.DataAccess.Impl;

/// <summary>
/// Based on file system access. Access is not synchronized locally.
/// </summary>
public sealed class JsonFailedAccessRepo : BaseJsonRepo<string, FileUploadInfo>, IFailedAccessRepo
{
    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="iDataFolderProvider">The data folder provider to use.</param>
    /// <param name="iLoggerFactory">The logger for logging execution.</param>
    /// <param name="iSystemLogger">The system logger to use.</param>
    /// <exception cref="ArgumentNullException">If a parameter is null.</exception>
    public JsonFailedAccessRepo(IDataFolderProvider iDataFolderProvider, ILoggerFactory iLoggerFactory,
        ILogger<JsonFailedAccessRepo> iSystemLogger)
        : base("failedAccess", iDataFolderProvider, iLoggerFactory, t => t.InputFilePath, FileUploadInfoJsonContext.Default.ListFileUploadInfo,
            iSystemLogger)
    {
        // The base constructor has already run with this factory before this null check, so a null
        // factory reaches the base first. Records are keyed by their input file path, so two
        // uploads of one file share one entry.
        _loggerFactory = iLoggerFactory ?? throw new ArgumentNullException(nameof(iLoggerFactory));
    }

    public async Task SaveAsync(FileUploadInfo info)
    {
        var session = await BeginSessionAsync().ConfigureAwait(false);
        session.Save(info);
        await session.FinishSessionAsync().ConfigureAwait(false);
    }

    public async Task DeleteAsync(FileUploadInfo info)
    {
        var session = await BeginSessionAsync().ConfigureAwait(false);
        session.Delete(info);
        await session.FinishSessionAsync().ConfigureAwait(false);
    }
}
