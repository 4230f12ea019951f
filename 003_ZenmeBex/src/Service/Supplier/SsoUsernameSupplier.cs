/*
 * Fetches the signed-in user's SSO username. Each call builds a new client against
 * CredentialManager.BaseUri, attaches an authentication provider and queries user info.
 */
using Microsoft.Extensions.Logging;

using ZenmeBex.JobSync.Core;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Service.Supplier;

public class SsoUsernameSupplier(ILogger<SsoUsernameSupplier> logger) : ISsoUsernameSupplier
{
    public async Task<string?> GetCurrentUsernameAsync()
    {
        using var client = new OptimiCaptureClient(CredentialManager.BaseUri);

        client.AuthenticationProvider = new AuthenticationProvider(client);

        UserInfo? userInfo = null;
        // Any exception is logged and swallowed, so callers get null both when the request fails
        // and when no username comes back.
        try
        {
            userInfo = await client.UserInfo.GetUserInfo();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to get user info");
        }

        return userInfo?.SsoUsername;
    }
}
