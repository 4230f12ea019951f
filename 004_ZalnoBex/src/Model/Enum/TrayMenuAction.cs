/*
 * Lists the tray menu actions; NONE stands for no action.
 */
namespace ZalnoBex.Model.Enum
{
    public enum TrayMenuAction
    {
        OPEN_ZENMEBEX_PORTAL,
        PRINT_QUEUE,
        SETTINGS,
        SIGN_IN,
        SIGN_OUT,
        SYNCHRONIZE_PRINTERS,
        TERMINATE_APP,
        UPDATE,
        NONE,
        ResetPrinters
    }
}
