/*
 * Request naming, by integer ID, the printers a sync keeps. The list is empty by default.
 */
namespace ZenmeBex.Ipc.Models;

public sealed class PrinterSyncRequest
{
    public IList<int> KeptPrinterIds { get; set; } = [];
}
