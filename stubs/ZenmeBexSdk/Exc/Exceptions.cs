// Stand-in for the maker's SDK: its errors.
namespace ZenmeBex.Sdk.Exc
{
    /// <summary>The cloud refused the request: no token, or an expired one.</summary>
    public class ClientUnauthorizedException : Exception
    {
        public ClientUnauthorizedException() : base("The client is not authorized.")
        {
        }
    }
}

namespace ZenmeBex.Sdk
{
    /// <summary>The token could not be had or renewed.</summary>
    public partial class OAuth2Exception(string message) : Exception(message)
    {
    }
}
