namespace ZenmeBex.Helper;

/// <summary>Small helpers shared by the app's services.</summary>
public static class Commons
{
    /// <summary>
    /// A host name ("eu.example.com:443") becomes an https address; an address that already has a
    /// scheme is given https in its place. Null or blank stays as it is.
    /// </summary>
    public static string? EnsureHttps(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname))
        {
            return hostname;
        }

        var value = hostname.Trim();
        var schemeEnd = value.IndexOf("://", StringComparison.Ordinal);
        return "https://" + (schemeEnd >= 0 ? value[(schemeEnd + 3)..] : value);
    }
}
