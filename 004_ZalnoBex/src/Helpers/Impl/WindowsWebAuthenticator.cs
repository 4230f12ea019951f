using System.Diagnostics;
using Microsoft.Maui.Authentication;

namespace ZalnoBex.Helpers.Impl;

/// <summary>
/// The <see cref="ICustomWebAuthenticator" /> on Windows: opens the user's web browser on the sign-in
/// page and waits until the browser hands back the app's callback address, which carries the
/// sign-in's answer.
/// </summary>
/// <remarks>
/// The browser is the program <c>browser</c> on the <c>PATH</c>, started with the sign-in page and the
/// callback scheme; it prints the callback address it reached. A browser that ends without one (the
/// user closed it) and a signalled <see cref="CancellationToken" /> both end in a
/// <see cref="TaskCanceledException" />, as <see cref="WebAuthenticator" /> reports a closed browser.
/// </remarks>
public sealed class WindowsWebAuthenticator : ICustomWebAuthenticator
{
    private const string BrowserCommand = "browser";

    public static WindowsWebAuthenticator Instance { get; } = new();

    private WindowsWebAuthenticator()
    {
    }

    /// <inheritdoc />
    public async Task<WebAuthenticatorResult> AuthenticateAsync(WebAuthenticatorOptions webAuthenticatorOptions, CancellationToken cancellationToken)
    {
        var url = webAuthenticatorOptions.Url ?? throw new ArgumentException("No sign-in page to open", nameof(webAuthenticatorOptions));
        var callbackUrl = webAuthenticatorOptions.CallbackUrl ?? throw new ArgumentException("No callback address", nameof(webAuthenticatorOptions));
        var startInfo = new ProcessStartInfo(BrowserCommand)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        startInfo.ArgumentList.Add(url.AbsoluteUri);
        startInfo.ArgumentList.Add(callbackUrl.Scheme + ":");

        using var browser = Process.Start(startInfo) ?? throw new InvalidOperationException("The web browser could not be opened");
        try
        {
            var output = await browser.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await browser.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            // The last line the browser printed is the address it was sent to in the end.
            var lastLine = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
            if (browser.ExitCode == 0
                && Uri.TryCreate(lastLine, UriKind.Absolute, out var callback)
                && callback.Scheme == callbackUrl.Scheme
                && string.Equals(callback.Host, callbackUrl.Host, StringComparison.OrdinalIgnoreCase))
            {
                return new WebAuthenticatorResult(callback);
            }

            throw new TaskCanceledException("The browser was closed before the sign-in came back to the app");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Closing the browser is the user's cancel; the task reports the caller's token.
            if (!browser.HasExited)
            {
                browser.Kill(entireProcessTree: true);
            }

            throw new TaskCanceledException("The sign-in was cancelled", null, cancellationToken);
        }
    }
}
