/*
 * Keeps jobs whose destination refused access so they can be listed, saved again and deleted
 * later. Each job is a repo record plus its input file and, when it has attributes, a file named
 * after that input file. Every public method holds the shared gate around its repo calls. Deleting
 * files also happens inside the gate, while the attribute files of listed jobs are read after the
 * gate is released.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess;
using ZenmeBex.Ipp;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZenmeBex.Service.Impl;

/// <summary>
/// Keeps the jobs in <see cref="IFailedAccessRepo"/>. A job's IPP attributes don't survive the
/// repo's JSON, so they are kept in the IPP encoding in a file beside the job's file. One lock for
/// every instance, as the repo does not synchronize its file.
/// </summary>
public sealed class FailedAccessInfoDAO : IFailedAccessInfoDAO
{
    /// <summary>
    /// Appended to the input file path, so "a.pdf" keeps its attributes in "a.pdf.ipp-attributes"
    /// and both files are found from one stored path.
    /// </summary>
    private const string AttributesExtension = ".ipp-attributes";

    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly IFailedAccessRepo _repo;
    private readonly ILogger<FailedAccessInfoDAO> _logger;

    public FailedAccessInfoDAO(IFailedAccessRepo repo, ILogger<FailedAccessInfoDAO> logger)
    {
        _repo = repo;
        _logger = logger;
    }

    public async IAsyncEnumerable<FileUploadInfo> GetAllAsync()
    {
        List<FileUploadInfo> infos;
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            infos = await _repo.ListAllAsync().ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }

        // The gate is already released here, so a caller that awaits work between items does not
        // block other callers.
        foreach (var info in infos)
        {
            // A job whose file is gone cannot be sent again.
            if (!File.Exists(info.InputFilePath))
            {
                _logger.LogWarning("Kept job {JobName} has lost its file {FilePath}", info.DisplayName, info.InputFilePath);
                continue;
            }

            var attributesPath = info.InputFilePath + AttributesExtension;
            if (File.Exists(attributesPath))
            {
                info.IppAttributes = await JobAttributesSerializer
                    .DeserializeJobAttributesAsync(await File.ReadAllBytesAsync(attributesPath).ConfigureAwait(false))
                    .ConfigureAwait(false);
            }

            yield return info;
        }
    }

    public async Task SaveAsync(FileUploadInfo info)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var attributesPath = info.InputFilePath + AttributesExtension;
            // A job without attributes leaves any existing attributes file as it is.
            if (info.IppAttributes is { } attributes)
            {
                await File.WriteAllBytesAsync(attributesPath,
                    await JobAttributesSerializer.SerializeJobAttributesAsync(attributes).ConfigureAwait(false)).ConfigureAwait(false);
            }

            // A copy without IppAttributes is stored, so the caller's object keeps its attributes
            // and the repo gets only the listed fields.
            var stored = new FileUploadInfo
            {
                PrinterId = info.PrinterId,
                TargetFileName = info.TargetFileName,
                InputFilePath = info.InputFilePath,
                DisplayName = info.DisplayName,
                JobOwner = info.JobOwner,
                JobFileSize = info.JobFileSize
            };
            await _repo.SaveAsync(stored).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task DeleteAsync(FileUploadInfo info)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The record is removed first; a file that cannot be deleted afterwards only logs a
            // warning, so the job is still forgotten.
            await _repo.DeleteAsync(info).ConfigureAwait(false);
            DeleteFiles(info);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task PurgeData()
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Each record is deleted together with its files, and a file error on one job does not
            // stop the rest.
            foreach (var info in await _repo.ListAllAsync().ConfigureAwait(false))
            {
                await _repo.DeleteAsync(info).ConfigureAwait(false);
                DeleteFiles(info);
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    private void DeleteFiles(FileUploadInfo info)
    {
        try
        {
            File.Delete(info.InputFilePath);
            // File.Delete does nothing when the file is absent, so a job saved without attributes
            // needs no check here.
            File.Delete(info.InputFilePath + AttributesExtension);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Failed to delete the file of kept job {JobName}", info.DisplayName);
        }
    }
}
