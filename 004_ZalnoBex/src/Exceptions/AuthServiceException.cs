namespace ZalnoBex.Exceptions;

/// <summary>
/// A sign-in that could not be completed; the message is shown to the user.
/// </summary>
public sealed class AuthServiceException : Exception
{
    public AuthServiceException(string message) : base(message)
    {
    }
}
