/*
 * Bundles the three inputs a printer install needs: the cloud hostname, the installed printer type
 * and the spooler; being required, each must be set when the object is created with an
 * initializer.
 */
using System.Runtime.CompilerServices;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.PrinterManagement
{
    public sealed class PrintInstallRequest
    {
        public required string CloudHostname
        {
            get;
            set;
        }

        public required InstalledPrinterType PrinterType
        {
            get;
            set;
        }

        public required PrintSpooler Spooler
        {
            get;
            set;
        }
    }
}
