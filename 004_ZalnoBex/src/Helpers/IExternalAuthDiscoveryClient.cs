/*
 * Signs a user in with an external provider name and token against a list of candidate server
 * locations, returning the result asynchronously.
 */
using ZenmeBex.Sdk.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalnoBex.Helpers
{
    internal interface IExternalAuthDiscoveryClient
    {
        Task<ExternalAuthResult> SignInExternalAsync(
            List<ServerLocation> targetServerLocations,
            string username,
            string externalAuthProvider,
            string externalAuthToken
        );
    }
}
