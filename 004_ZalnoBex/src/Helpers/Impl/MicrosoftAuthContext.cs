using System.Security.Principal;

namespace ZalnoBex.Helpers.Impl;

/// <summary>
/// A sign-in with the Microsoft account that the Windows account is signed in with.
/// </summary>
public sealed class MicrosoftAuthContext
{
    public MicrosoftAuthContext(WindowsIdentity identity, bool allowInteractiveLogin)
    {
        Identity = identity;
        AllowInteractiveLogin = allowInteractiveLogin;
    }

    public WindowsIdentity Identity { get; }

    /// <summary>
    /// When false, only a sign-in without the user's help is tried, and one that needs them throws
    /// <see cref="InteractiveAuthRequiredException" />.
    /// </summary>
    public bool AllowInteractiveLogin { get; }

    /// <summary>
    /// The Microsoft account's name (its e-mail address), or null when Windows can't name it.
    /// </summary>
    public string? LoginHint => Identity.GetMicrosoftAccountName();
}

/// <summary>
/// Reads the Microsoft account behind a Windows account.
/// </summary>
public static class WindowsIdentityExtensions
{
    /// <summary>
    /// A Windows account signed in with a Microsoft account holds the group
    /// <c>MicrosoftAccount\{e-mail}</c>, whose SID has the Microsoft account authority (11) and
    /// the sub-authority 96.
    /// </summary>
    private const string MicrosoftAccountSidPrefix = "S-1-11-96-";

    public static bool IsMicrosoftAccount(this WindowsIdentity identity)
    {
        return FindMicrosoftAccountSid(identity) is not null;
    }

    public static string? GetMicrosoftAccountName(this WindowsIdentity identity)
    {
        if (FindMicrosoftAccountSid(identity) is not { } sid)
        {
            return null;
        }

        try
        {
            // "MicrosoftAccount\user@example.com": the part after the domain is the account's e-mail.
            var name = sid.Translate(typeof(NTAccount)).Value;
            var separator = name.IndexOf('\\');
            return separator >= 0 ? name[(separator + 1)..] : name;
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }

    private static SecurityIdentifier? FindMicrosoftAccountSid(WindowsIdentity identity)
    {
        return identity.Groups?
            .OfType<SecurityIdentifier>()
            .FirstOrDefault(sid => sid.Value.StartsWith(MicrosoftAccountSidPrefix, StringComparison.Ordinal));
    }
}
