/*
 * Holds a printer uninstall outcome as a success flag and an error message, both settable after
 * construction.
 */
using System.Runtime.CompilerServices;

namespace ZenmeBex.PrinterManagement
{
    public sealed class PrinterUninstallResult
    {
        public bool IsSuccess
        {
            get;
            set;
        }

        public string ErrorMessage
        {
            get;
            set;
        } = default!;

        /// <summary>
        /// Here IsSuccess stays false and ErrorMessage stays null despite the default! marker,
        /// until a setter assigns them.
        /// </summary>
        public PrinterUninstallResult()
        {
        }

        /// <summary>
        /// Both true and false give an empty message here; only the string constructor carries an
        /// error text.
        /// </summary>
        public PrinterUninstallResult(bool isSuccess)
        {
            IsSuccess = isSuccess;
            ErrorMessage = "";
        }

        public PrinterUninstallResult(string errorMessage)
        {
            IsSuccess = false;
            ErrorMessage = errorMessage;
        }
    }
}
