/*
 * Implements the printer owner setup as a no-op that returns a completed default ValueTask and
 * never reads the spooler argument.
 */
using System.Threading.Tasks;
using ZenmeBex.Ipp;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.PrinterManagement
{
    public sealed class PrinterAccessRightsHelper : IPrinterAccessRightsHelper
    {
        public ValueTask ConfigurePrinterOwnerAsync(InstalledPrinterServerInfo spooler)
        {
            return default;
        }
    }
}
