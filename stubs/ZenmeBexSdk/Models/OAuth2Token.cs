// Stand-in for the maker's SDK: the token the cloud hands out at sign-in.
namespace ZenmeBex.Sdk.Models;

public class OAuth2Token
{
    public string AccessToken { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }

    public bool IsValid() => !string.IsNullOrEmpty(AccessToken) && ExpiresAt > DateTimeOffset.UtcNow;
}
