// Stand-in for the maker's SDK: what the sign-in sends to the cloud and what it answers.
namespace ZenmeBex.Sdk.Models
{
    using System.Runtime.InteropServices;

    /// <summary>A data centre of the cloud, as the cloud lists it or as the user typed its host.</summary>
    public class ServerLocation
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ServerHostname { get; set; } = "";

        /// <summary>A data centre that the cloud does not list, known only by its host.</summary>
        public static ServerLocation CreateCustom(string hostname)
            => new() { Id = "custom", DisplayName = hostname, ServerHostname = hostname };
    }

    /// <summary>Who asks to sign in, and from which device and app.</summary>
    public class EmailAuthRequest
    {
        public string Email { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string DeviceIdentifier { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string OperatingSystem { get; set; } = "";

        public static EmailAuthRequest CreateFromEnvironment(string email, string appVersion, string deviceIdentifier) => new()
        {
            Email = email,
            AppVersion = appVersion,
            DeviceIdentifier = deviceIdentifier,
            DeviceName = Environment.MachineName,
            OperatingSystem = RuntimeInformation.OSDescription,
        };
    }

    /// <summary>
    /// The cloud's answer to an e-mail sign-in: whether it knows the user, and the length of the
    /// code it sent; <see cref="AuthId"/> names that code's sign-in when the code is redeemed.
    /// </summary>
    public class EmailAuthResult
    {
        public bool UserExists { get; set; }
        public int Length { get; set; }
        public string AuthId { get; set; } = "";
    }
}

namespace ZenmeBex.Models
{
    /// <summary>What the cloud's authorize page is asked for.</summary>
    public class AuthorizeEndpointParameters
    {
        /// <summary>The user signs in again even when the page still knows them.</summary>
        public bool ForceAuth { get; set; }

        /// <summary>The user the page signs in, when given.</summary>
        public string? LoginHint { get; set; }
    }
}
