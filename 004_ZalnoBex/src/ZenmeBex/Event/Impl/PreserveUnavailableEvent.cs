using ZenmeBex.Event;
using ZenmeBex.PrinterManagement;

namespace ZenmeBex.Event.Impl;

/// <summary>
/// Event raised when preserving a file is unavailable.
/// </summary>
/// <param name="fileInfo">File upload information.</param>
public class PreserveUnavailableEvent(FileUploadInfo fileInfo) 
    : IEvent
{
    /// <summary>
    /// Gets the file information.
    /// </summary>
    public FileUploadInfo FileInfo { get; } = fileInfo;
}
