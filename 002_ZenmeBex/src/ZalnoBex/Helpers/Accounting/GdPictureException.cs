/*
 * Exception for a failed GdPicture call, with the status appended to the message, e.g. "Failed to
 * load PDF file (status: …)".
 */
namespace ZalnoBex.Helpers.Accounting;

public sealed class GdPictureException :  Exception
{
    public GdPictureException(GdPicture14.GdPictureStatus status, string message)
        : base($"{message} (status: {status})")
    {
    }
}
