// Stand-in for the maker's SDK: the cloud's data as the project reads and sends it.
namespace ZenmeBex.Sdk.Models
{
    using ZenmeBex.Sdk.Enum;
    using ZenmeBex.Sdk.Models.DestinationTokens;

    public class UserInfo
    {
        public string? Email { get; set; }
        public string? SsoUsername { get; set; }
    }

    /// <summary>The access to a printer's storage destination (OneDrive, SharePoint, ...).</summary>
    public class PersonalDestToken : IAccessToken
    {
        public Scope DestinationType { get; set; }
        public string? TokenType { get; set; }
        public string? AccessToken { get; set; }
        public string? Hostname { get; set; }
        public string? Site { get; set; }
        public string? UserId { get; set; }
    }

    /// <summary>Tells the cloud where a delivered print job landed.</summary>
    public class PrintResponse
    {
        public int SpoolerId { get; set; }
        public string? RemoteId { get; set; }
        public string? Path { get; set; }
        public string? DisplayName { get; set; }
        public long FileSize { get; set; }
        public PageCountData? PageCountData { get; set; }
        public string? IppJobData { get; set; }
    }

    /// <summary>Sheets and pages of a print job, for the cloud's accounting.</summary>
    public class PageCountData
    {
        public int NormalSheets { get; set; }
        public int NormalColor { get; set; }
        public int NormalBlackWhite { get; set; }
        public int LargeSheets { get; set; }
        public int LargeColor { get; set; }
        public int LargeBlackWhite { get; set; }
    }
}

namespace ZenmeBex.Sdk.Models.DestinationTokens
{
    using ZenmeBex.Sdk.Enum;

    public interface IAccessToken
    {
        Scope DestinationType { get; }
    }
}

namespace ZenmeBex.Sdk.Models
{
    /// <summary>The newest client version the cloud offers.</summary>
    public sealed class ClientVersionInfo
    {
        public string? Version { get; set; }
    }
}
