using ZalnoBex.Helpers;

namespace ZalnoBex.Services;

/// <summary>
/// Performs platform-native authentication using system-managed accounts (e.g. Android <c>AccountManager</c>)
/// rather than going through the embedded WebView. Implementations are responsible for resolving an
/// already-registered account on the device, requesting an ID token for it, and translating the system UI
/// flow into the platform-agnostic <see cref="ExternalAuthResult"/> shape so the caller (SettingsService) can
/// feed it into the same registration / email-proof machinery the OAuth flow uses.
/// </summary>
public interface ISystemAccountAuthService
{
    /// <summary>
    /// Indicates whether the current platform supports system-account authentication (e.g. Android only).
    /// </summary>
    bool IsPlatformSupported { get; }

    /// <summary>
    /// Tries to obtain a Google ID token via the platform's account manager.
    /// </summary>
    /// <param name="allowInteractiveLogin">
    /// If <see langword="true"/>, an interactive login dialog may be launched when the user has multiple
    /// accounts or has not granted access. If <see langword="false"/>, only silent lookups are attempted.
    /// </param>
    /// <param name="serverLocation">
    /// The configured base URL of the remote ZenmeBex server. Used to check whether the device has at least
    /// one fleet membership token persisted for this server, so passive/boot syncs (which call this with
    /// <paramref name="allowInteractiveLogin"/> = <see langword="false"/>) do not show a Google account picker
    /// for devices that no service account is associated with.
    /// </param>
    Task<ExternalAuthResult> ExecuteAuthAsync(bool allowInteractiveLogin, string? serverLocation);
}
