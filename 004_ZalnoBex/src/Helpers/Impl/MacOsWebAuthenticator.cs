using Microsoft.Maui.Authentication;

namespace ZalnoBex.Helpers.Impl;

/// <summary>
/// A default implementation of <see cref="ICustomWebAuthenticator" /> that delegates the
/// authentication on MacOS to the <see cref="WebAuthenticator" />.
/// </summary>
/// <remarks>
/// The <see cref="WebAuthenticator" /> has no build-in cancellation.
/// To implement cancellation the authentication task is awaited with a
/// <see cref="CancellationToken" /> which, when signaled, throws a <see cref="TaskCanceledException" />.
/// </remarks>
#pragma warning disable CA1416
[System.Runtime.Versioning.SupportedOSPlatform("MacOS")]
public sealed class MacOsWebAuthenticator : ICustomWebAuthenticator
{

    /// <inheritdoc />
    public Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions webAuthenticatorOptions, CancellationToken cancellationToken)
    {
        // WaitAsync gives up waiting when the token fires, but the underlying browser flow itself
        // is not stopped.
        return WebAuthenticator.Default.AuthenticateAsync(webAuthenticatorOptions).WaitAsync(cancellationToken);
    }

}
#pragma warning restore CA1416
