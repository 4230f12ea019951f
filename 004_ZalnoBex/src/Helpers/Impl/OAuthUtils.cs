using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Helpers.Impl
{
    /// <summary>
    /// Shared static utility helper methods related to OAuth in general
    /// </summary>
    internal static class OAuthUtils
    {
        /// <summary>
        /// Public so other code can show the same text for a bad verification code.
        /// </summary>
        public const string InvalidCodeMessage = "Make sure that the verification code is entered correctly and try again.";

        /// <summary>
        /// Compute a user-friendly error message based on <paramref name="ex"/>
        /// </summary>
        /// <param name="ex">The exception from the ZenmeBex SDK</param>
        /// <returns>A user-friendly version of the error message for <paramref name="ex"/></returns>
        public static string GetUserFriendlyMessage(OAuth2Exception ex)
        {
            switch (ex.Error)
            {
                case OAuth2Error.InvalidDevice:
                    return "Invalid device - make sure that the authorized app is enabled and try again.";
                case OAuth2Error.InvalidCode:
                    return InvalidCodeMessage;

                // These errors share one message, which names the error and appends the server's
                // description only when it is non-empty.
                case OAuth2Error.ExpiredToken:
                case OAuth2Error.AccessDenied:
                case OAuth2Error.NoActiveSession:
                case OAuth2Error.LicenseError:
                case OAuth2Error.TokenInUse:
                    // return description if available
                    return string.IsNullOrEmpty(ex.ErrorDescription)
                        ? $"{ex.Error} - if this problem persists, please contact the ZenmeBex support team"
                        : $"{ex.Error} - if this problem persists, please contact the ZenmeBex support team; Detail message: {ex.ErrorDescription}";

                // Unknown and any unlisted error fall back to the exception's own message, plus
                // the description when present.
                case OAuth2Error.Unknown:
                default:
                    return string.IsNullOrEmpty(ex.ErrorDescription)
                        ? ex.Message
                        : ex.Message + "; Detail message: " + ex.ErrorDescription;
            }
        }
    }
}
