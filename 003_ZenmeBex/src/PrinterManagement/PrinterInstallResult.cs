/*
 * Describes the outcome of a printer install as an immutable value. The error constructor sets
 * IsSuccess false, keeps the message and leaves Printer null. The printer constructor sets
 * IsSuccess true, an empty ErrorMessage and the installed printer's local info.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.PrinterManagement
{
    /// <summary>
    /// As a struct, default(PrinterInstallResult) also exists: IsSuccess false, a null ErrorMessage
    /// and a null Printer.
    /// </summary>
    public readonly struct PrinterInstallResult
    {
        public bool IsSuccess
        {
            get;
        }

        public string ErrorMessage
        {
            get;
        }

        /// <summary>
        /// In case of a successful install: the local info of the installed printer.
        /// </summary>
        public InstalledPrinterLocalInfo? Printer
        {
            get;
        }

        public PrinterInstallResult(string errorMessage)
        {
            Printer = null;
            IsSuccess = false;
            ErrorMessage = errorMessage;
        }

        [SetsRequiredMembers]
        public PrinterInstallResult(InstalledPrinterLocalInfo printer)
        {
            IsSuccess = true;
            ErrorMessage = "";
            Printer = printer;
        }
    }
}
