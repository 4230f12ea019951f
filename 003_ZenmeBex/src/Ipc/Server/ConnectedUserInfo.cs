using System.Globalization;

namespace ZenmeBex.Ipc.Server;

/// <summary>The user on the other end of a connection, as the operating system tells it.</summary>
public readonly struct ConnectedUserInfo(uint userId, string username)
{
    public uint UserId { get; } = userId;

    public string Username { get; } = username;

    /// <summary>The user's identifier in the operating system's own form.</summary>
    public string Identifier => UserId.ToString(CultureInfo.InvariantCulture);

    public string IdentifierString => Identifier;
}
