/*
 * Builds the tray menu for a signed-in user, with groups of actions split by separators.
 */
using ZalnoBex.Model;
using ZalnoBex.Model.Enum;

namespace ZalnoBex.Services.Supplier;

public class AuthorizedTrayMenuSupplier : IAuthorizedTrayMenuSupplier
{
    private readonly ILoginService _loginService;

    public AuthorizedTrayMenuSupplier(ILoginService loginService)
    {
        _loginService = loginService;
    }

    public TrayMenuItem[] GetMenuItems()
    {
        // The email is read on each call, so a rebuilt menu shows the account that is signed in
        // now.
        var email = _loginService.Email;

        // The sign-out label shows the email in parentheses only when the email is non-empty, and
        // is plain "Sign out" otherwise.
        return
        [
            new TrayMenuItem(TrayMenuAction.OPEN_ZENMEBEX_PORTAL, "Open ZenmeBex Portal"),
            new TrayMenuItem(TrayMenuAction.PRINT_QUEUE, "Print queue"),
            new TrayMenuItem(isSeparator: true),
            new TrayMenuItem(TrayMenuAction.UPDATE, "Check Client updates"),
            new TrayMenuItem(TrayMenuAction.SYNCHRONIZE_PRINTERS, "Synchronize printers"),
            new TrayMenuItem(TrayMenuAction.ResetPrinters, "Reset printers"),
            new TrayMenuItem(isSeparator: true),
            new TrayMenuItem(TrayMenuAction.SIGN_OUT, string.IsNullOrEmpty(email) ? "Sign out" : $"Sign out ({email})"),
            new TrayMenuItem(isSeparator: true),
            new TrayMenuItem(TrayMenuAction.SETTINGS, "Settings"),
            new TrayMenuItem(TrayMenuAction.TERMINATE_APP, "Exit")
        ];
    }
}
