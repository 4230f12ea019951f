/*
 * Three options for an unavailable page: preserve, redirect or cancel.
 */
namespace ZalnoBex.Model.Enum
{
    public enum UnavailablePageOption
    {
        Preserve,
        Redirect,
        Cancel
    }
}
