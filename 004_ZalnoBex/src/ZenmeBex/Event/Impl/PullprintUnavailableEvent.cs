using ZenmeBex.Event;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZenmeBex.Event.Impl;

/// <summary>
/// Event raised when pull printing a file is unavailable.
/// </summary>
/// <param name="fileInfo">File upload information.</param>
/// <param name="printer">Printer information.</param>
public class PullprintUnavailableEvent(FileUploadInfo fileInfo, InstalledPrinterServerInfo printer)
    : IEvent
{
    /// <summary>
    /// Gets the file information.
    /// </summary>
    public FileUploadInfo FileInfo { get; } = fileInfo;

    /// <summary>
    /// Gets the printer server information.
    /// </summary>
    public InstalledPrinterServerInfo Printer { get; } = printer;
}
