/*
 * Builds the print queue page and binds its XAML to the supplied view model.
 */
using ZenmeBex.Print;
using ZalnoBex.ViewModels;

namespace ZalnoBex.Views;

public partial class PrintQueuePage : ContentPage
{
    public PrintQueuePage(PrintQueueViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }
}
