using ZenmeBex.Event;
using ZenmeBex.PrinterManagement;

namespace ZenmeBex.Event.Impl;

/// <summary>
/// Event raised when cancelling a file is unavailable.
/// </summary>
/// <param name="accessInfo">File upload information.</param>
public class CancelUnavailableEvent(FileUploadInfo accessInfo) 
    : IEvent
{
    /// <summary>
    /// Gets the file information.
    /// </summary>
    public FileUploadInfo AccessInfo { get; } = accessInfo;
}
