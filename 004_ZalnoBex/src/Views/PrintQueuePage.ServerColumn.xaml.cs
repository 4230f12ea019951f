/*
 * Print queue page shows its second imported-grid column only if some queued batch came from the
 * server.
 */
using ZalnoBex.Helpers.Impl;
using ZalnoBex.ViewModels;
using ZenmeBex.Print;

namespace ZalnoBex.Views;

public partial class PrintQueuePage
{
    public PrintQueuePage(PrintQueueViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;

        var serverEnabled = PrintQueueManager.Batches.Any(b => b.Source == PrintJobSource.Server);
        // Zero width hides the column. The check runs once at construction, so later batches don't
        // change it.
        gridImported.ColumnDefinitions[1].Width = serverEnabled ? GridLength.Auto : new GridLength(0);
    }
}
