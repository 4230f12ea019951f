/*
 * Signs a user in with an external provider token by trying each listed server in turn until one
 * accepts it, then records the username in the shared email store. Each attempt opens its own
 * service connection, authenticates, saves the returned credentials for that server URI and
 * disposes the connection. An unknown-user reply and any other exception both count as a miss, so
 * the search moves on to the next server.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Helper;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Impl;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Api;
using ZenmeBex.Sdk.Models;
using ZalnoBex.Services;

namespace ZalnoBex.Helpers.Impl;

internal sealed class ExternalAuthDiscoveryClient(
    ILogger<ExternalAuthDiscoveryClient> logger,
    ISingletonStore<EmailDTO> emailStore,
    IDeviceIdentityProvider deviceIdentityProvider) : IExternalAuthDiscoveryClient
{
    private readonly ILogger<ExternalAuthDiscoveryClient> _logger = logger;

    private readonly ISingletonStore<EmailDTO> _emailStore = emailStore;

    private readonly IDeviceIdentityProvider _deviceIdentityProvider = deviceIdentityProvider;

    public async Task<ExternalAuthResult> SignInExternalAsync(
        List<ServerLocation> targetServerLocations,
        string username,
        string externalAuthProvider,
        string externalAuthToken)
    {
        // Stays false when the list is empty or every entry is skipped, which leads to the failure
        // result below.
        var success = false;
        // Servers are tried in list order and the first one that accepts wins, so any later
        // servers are never contacted.
        foreach (var location in targetServerLocations)
        {
            if (location is null)
            {
                continue;
            }

            var serverHostname = location.ServerHostname;
            // Null or empty hostnames are skipped because they cannot form a server URI.
            if (serverHostname is null || serverHostname.Length == 0)
            {
                continue;
            }

            _logger.LogDebug("Attempting login on server {ServerHostname}", serverHostname);
            var serverUri = new Uri(Commons.EnsureHttps(serverHostname));
            success = await LoginWithServerLocation(
                serverUri,
                externalAuthProvider,
                externalAuthToken);
            if (success)
            {
                break;
            }

            _logger.LogDebug("User not found on server {ServerHostname}", serverHostname);
        }

        // A failure result leaves the email store untouched.
        if (!success)
        {
            _logger.LogDebug("Failed to log in as user {UserName}", username);
            return ExternalAuthResult.Failure(
                $"Login failed for user {username}");
        }

        // Reads the stored value, replaces only its email and writes it back, so other fields on
        // it are kept.
        var emailDto = _emailStore.Get();
        emailDto.Email = username;
        await _emailStore.Accept(emailDto);
        _logger.LogDebug("Logged in as {Username}", username);
        return ExternalAuthResult.Success();
    }

    private async Task<bool> LoginWithServerLocation(
        Uri serverUri,
        string externalAuthProvider,
        string externalAuthToken)
    {
        var service = new OptimiCaptureService(serverUri, null);
        try
        {
            var oAuth2 = new OAuth2ApiEndpoint(service);

            // A device identifier already held by the credential manager takes priority, and the
            // provider is asked only when that is null.
            var deviceIdentifier = CredentialManager.DeviceIdentifier
                ?? _deviceIdentityProvider.GetDeviceIdentifier();

            var authRequest = EmailAuthRequest.CreateFromEnvironment(
                "",
                "26.10",
                deviceIdentifier);
            var authResponse = await oAuth2.AuthenticateExternalAsync(authRequest, externalAuthProvider, externalAuthToken);

            // Credentials are saved before returning true, so the caller's success implies a
            // stored token.
            CredentialManager.SaveCredentials(serverUri, authResponse, authRequest.DeviceIdentifier);
            _logger.LogDebug("Saving token for server {ServerUri}", serverUri);
            return true;
        }
        catch (OAuth2Exception ex) when (ex.Error == OAuth2Error.UserUnknown)
        {
            // User not found on this server - not an error, just means user doesn't exist here
            return false;
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged but treated as a miss, so the remaining servers are
            // still tried.
            _logger.LogError(ex, "Authentication failed");
            return false;
        }
        finally
        {
            // Runs on success and on both catch paths.
            service.Dispose();
        }
    }
}
