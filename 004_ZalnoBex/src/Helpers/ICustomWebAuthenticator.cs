/*
 * Wraps a MAUI web-authentication call, taking its options and a cancellation token, so it can be
 * substituted.
 */
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace ZalnoBex.Helpers
{
    internal interface ICustomWebAuthenticator
    {
        Task<Microsoft.Maui.Authentication.WebAuthenticatorResult> AuthenticateAsync(Microsoft.Maui.Authentication.WebAuthenticatorOptions webAuthenticatorOptions, CancellationToken cancellationToken);
    }
}
