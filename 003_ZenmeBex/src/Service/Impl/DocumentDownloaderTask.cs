using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;

namespace ZenmeBex.Service.Impl;

public class DocumentDownloaderTask : ScheduledTask
{

    public const string KEY         = "DocumentDownloaderTask";
    

    /// <summary>
    /// Raises a DownloadDocumentsEvent at start and then every minute; the work itself runs in the
    /// event handler.
    /// </summary>
    public DocumentDownloaderTask(IEventBus eventBus) : base(
        () => eventBus.Event(new DownloadDocumentsEvent()), TimeSpan.FromMinutes(1), 
        nameof(DocumentDownloaderTask), true)
    {
    }
}
