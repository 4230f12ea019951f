/*
 * The three outcomes of an external sign-in: success, cancellation or error.
 */
namespace ZalnoBex.Helpers
{
    public enum ExternalAuthStatus
    {
        Success,
        Canceled,
        Error
    }
}
