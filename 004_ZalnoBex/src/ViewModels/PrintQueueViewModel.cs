/*
 * Exposes the print queue to the UI. The view binds to the concrete manager's own QueueItems
 * collection rather than to a copy. The generated commands forward open-page and delete requests
 * to the manager by item id.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeBex.Print;
using ZalnoBex.Helpers.Impl;
using PrintQueueManager = ZalnoBex.Helpers.Impl.PrintQueueManager;

namespace ZalnoBex.ViewModels;

public partial class PrintQueueViewModel : ObservableObject
{
    private readonly IPrintQueueManager _printQueueManager;
    
    public ObservableCollection<PrintQueueItem> QueueItems { get; }

    public PrintQueueViewModel(IPrintQueueManager printQueueManager)
    {
        _printQueueManager = printQueueManager;
        // Only the concrete PrintQueueManager supplies QueueItems, so any other implementation
        // makes construction throw.
        if (printQueueManager is PrintQueueManager manager)
            QueueItems = manager.QueueItems;
        else
            throw new Exception();
    }

    [RelayCommand]
    private void OpenUnavailablePage(PrintQueueItem item)
    {
        _printQueueManager.OpenUnavailablePage(item.Id);
    }

    [RelayCommand]
    private async Task Delete(uint id)
    {
        await _printQueueManager.DeleteItemAsync(id);
    }
}
