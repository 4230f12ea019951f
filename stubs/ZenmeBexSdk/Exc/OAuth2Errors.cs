// Stand-in for the maker's SDK: the OAuth errors the cloud answers a sign-in with.
namespace ZenmeBex.Sdk
{
    using System.Text.Json.Serialization;

    /// <summary>The cloud's OAuth error codes (<c>invalid_code</c>, <c>user_unknown</c>, ...).</summary>
    public enum OAuth2Error
    {
        Unknown,
        InvalidRequest,
        InvalidGrant,
        InvalidDevice,
        InvalidCode,
        ExpiredToken,
        AccessDenied,
        NoActiveSession,
        LicenseError,
        TokenInUse,
        UserUnknown,
    }

    public partial class OAuth2Exception
    {
        /// <summary>The cloud refused a sign-in with an OAuth error.</summary>
        public OAuth2Exception(string error, string? errorDescription) : this($"The sign-in was refused: {error}")
        {
            Error = Parse(error);
            ErrorDescription = errorDescription;
        }

        public OAuth2Error Error { get; }

        public string? ErrorDescription { get; }

        /// <summary><c>user_unknown</c> is <see cref="OAuth2Error.UserUnknown"/>; a code it doesn't know is Unknown.</summary>
        private static OAuth2Error Parse(string error)
            => System.Enum.TryParse<OAuth2Error>(error.Replace("_", ""), ignoreCase: true, out var value) ? value : OAuth2Error.Unknown;
    }

    /// <summary>The body of a refused token request (RFC 6749, 5.2).</summary>
    internal sealed class OAuth2ErrorResponse
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }
    }
}
