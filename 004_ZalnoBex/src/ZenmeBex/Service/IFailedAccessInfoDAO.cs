using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZenmeBex.Service;

/// <summary>
/// The print jobs kept for a later retry because their destination refused access, with their
/// files.
/// </summary>
public interface IFailedAccessInfoDAO
{
    IAsyncEnumerable<FileUploadInfo> GetAllAsync();

    /// <summary>Keeps the job, or replaces the kept job with its input file.</summary>
    Task SaveAsync(FileUploadInfo info);

    /// <summary>Forgets the job and deletes its file.</summary>
    Task DeleteAsync(FileUploadInfo info);

    /// <summary>Forgets every job and deletes their files.</summary>
    Task PurgeData();
}
