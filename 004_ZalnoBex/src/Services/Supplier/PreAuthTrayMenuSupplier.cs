/*
 * Builds the tray menu shown before sign-in: sign in, a separator and exit.
 */
using ZalnoBex.Model;
using ZalnoBex.Model.Enum;

namespace ZalnoBex.Services.Supplier;

public class PreAuthTrayMenuSupplier : IPreAuthTrayMenuSupplier
{
    public TrayMenuItem[] GetMenuItems()
    {
        return
        [
            new TrayMenuItem(TrayMenuAction.SIGN_IN, "Sign in"),
            new TrayMenuItem(isSeparator: true),
            new TrayMenuItem(TrayMenuAction.TERMINATE_APP, "Exit")
        ];
    }
}
