/*
 * Defines where an uploaded print job landed, plus the client and factory contracts for uploading
 * jobs to a printer's destination.
 */
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZenmeBex.FileDelivery;

/// <summary>Where an uploaded file landed at its destination.</summary>
public sealed record FileUploadResult(string? FileId, string? DirectoryPath, string FileName)
{
    /// <summary>
    /// Example: DirectoryPath "docs/" and FileName "a.pdf" give "docs/a.pdf"; a null or empty
    /// directory gives just "a.pdf".
    /// </summary>
    public string FilePath => string.IsNullOrEmpty(DirectoryPath) ? FileName : DirectoryPath.TrimEnd('/', '\\') + "/" + FileName;
}

/// <summary>Uploads print jobs to one destination.</summary>
public interface IUploadClient : IDisposable
{
    Task<FileUploadResult> UploadFileAsync(string targetDirectory, FileUploadInfo fileInfo);
}

public interface IUploadClientFactory
{
    /// <summary>
    /// The returned client is IDisposable and belongs to the caller.
    /// </summary>
    Task<IUploadClient> CreateClientAsync(InstalledPrinterServerInfo printerInfo);
}
