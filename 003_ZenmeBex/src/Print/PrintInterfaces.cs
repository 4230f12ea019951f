using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZenmeBex.Print;

/// <summary>A print job on its way to the cloud, with the printer it was printed to.</summary>
public interface IPrintSessionInfo
{
    FileUploadInfo FileInfo { get; }

    InstalledPrinterServerInfo PrinterServerInfo { get; }

    /// <summary>The job's file was kept aside to be retried later.</summary>
    bool IsStashed { get; }

    /// <summary>A failure is retried later without asking the user again.</summary>
    bool RetrySilently { get; }
}

public interface IFileDeliveryHandler
{
    Task SendJob(IPrintSessionInfo sessionInfo);
}

public interface IPrintJobNotifier
{
    void NotifySuccess(IPrintSessionInfo item);

    void NotifyError(IPrintSessionInfo item, Exception exception);

    void NotifySilentRetry(Exception exception);
}
