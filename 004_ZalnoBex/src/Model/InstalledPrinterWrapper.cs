using CommunityToolkit.Mvvm.ComponentModel;
using ZenmeBex.Model.Persistent;

namespace ZalnoBex.Model;

/// <summary>
/// An installed printer as the unavailable page lists it, with whether it is the chosen one.
/// </summary>
public partial class InstalledPrinterWrapper : ObservableObject
{
    public InstalledPrinterWrapper(InstalledPrinter printer)
    {
        Printer = printer;
    }

    public InstalledPrinter Printer { get; }

    public int Id => Printer.ServerInfo.Id;

    public string Name => Printer.ServerInfo.Name;

    [ObservableProperty]
    public partial bool IsSelected { get; private set; }

    public void SetSelected() => IsSelected = true;

    public void SetNotSelected() => IsSelected = false;
}
