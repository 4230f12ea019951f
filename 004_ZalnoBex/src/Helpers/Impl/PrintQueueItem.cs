using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Print;
using FileUploadInfo = ZenmeBex.PrinterManagement.FileUploadInfo;

namespace ZalnoBex.Helpers.Impl;

/// <summary>Where a job of the print queue stands.</summary>
public enum PrintQueueItemStatus
{
    Queued,
    Retrying,
    Printing,
    Success,
    Failed
}

/// <summary>
/// One job of the print queue with the printer it goes to. The print-queue window binds to it, so
/// a change of printer or status is announced.
/// </summary>
public sealed partial class PrintQueueItem : ObservableObject, IPrintSessionInfo
{
    public PrintQueueItem(uint id, InstalledPrinter printer, FileUploadInfo fileInfo, bool isStashed)
    {
        Id = id;
        Printer = printer;
        FileInfo = fileInfo;
        IsStashed = isStashed;
    }

    public uint Id { get; }

    /// <summary>Changes when the job is redirected to another printer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    public partial InstalledPrinter Printer { get; set; }

    public FileUploadInfo FileInfo { get; }

    public InstalledPrinterServerInfo PrinterServerInfo => Printer.ServerInfo;

    /// <summary>True once the job's file lies in the stash folder with a stored record.</summary>
    public bool IsStashed { get; set; }

    public bool RetrySilently { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    public partial PrintQueueItemStatus Status { get; set; }

    public string DisplayName => $"{FileInfo.DisplayName} ({Printer.ServerInfo.Name})";

    /// <summary>A job being sent, or already sent, can neither be deleted nor redirected.</summary>
    public bool CanDelete => Status is not (PrintQueueItemStatus.Printing or PrintQueueItemStatus.Success);
}
