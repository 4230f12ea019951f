/*
 * Signs a user in through a browser-based OAuth2 authorization-code flow and stores the resulting
 * credentials. ExecuteAuthAsync builds the authorize URL from a client made for the server and
 * runs the web authenticator with a custom-scheme callback. An error callback is turned into a
 * result; otherwise it reports the ServerSignIn phase and hands the code to RedeemAuthCodeAsync.
 * That method exchanges the code for a token along with a device identifier, fetches user info
 * with that token, and only then saves the email and credentials. Outcomes come back as
 * ExternalAuthResult values rather than exceptions.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Authentication;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Impl;
using ZenmeBex.Models;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using ZalnoBex.Exceptions;
using ZalnoBex.Extensions;
using ZalnoBex.Services;
using ZalnoBex.Services.Impl;

namespace ZalnoBex.Helpers.Impl
{
    internal sealed class FirstPartyAuthHelper : IFirstPartyAuthHelper
    {
        /// <summary>
        /// Used as the authorize redirect, the callback the authenticator waits for, and the
        /// redirect in the code exchange; OAuth2 requires the exchange to repeat the redirect URI
        /// sent to the authorize endpoint.
        /// </summary>
        private const string RedirectUriString = "com.zenmebex.zalnobex://WebAuth";

        private readonly ILogger<FirstPartyAuthHelper> _logger;
        private readonly ICustomWebAuthenticator _authenticator;
        private readonly IDeviceIdentityProvider _deviceIdentityProvider;
        private readonly ICloudClientFactory _clientFactory;
        private readonly IDialogService _dialogService;
        private readonly ISingletonStore<EmailDTO> _emailStore;

        public FirstPartyAuthHelper(ILogger<FirstPartyAuthHelper> logger, ICustomWebAuthenticator authenticator, IDeviceIdentityProvider deviceIdentityProvider, ICloudClientFactory clientFactory, IDialogService dialogService, ISingletonStore<EmailDTO> emailStore)
        {
            _logger = logger;
            _authenticator = authenticator;
            _deviceIdentityProvider = deviceIdentityProvider;
            _clientFactory = clientFactory;
            _dialogService = dialogService;
            _emailStore = emailStore;
        }

        public async Task<ExternalAuthResult> ExecuteAuthAsync(Uri serverUri, AuthorizeEndpointParameters parameters, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Login started.");

            try
            {
                // The client is disposed when this method returns, which is why the redemption
                // that borrows it is awaited inside this scope.
                using var client = _clientFactory.CreateClient(serverUri);

                var authorizationUri = client.OAuth2.GetAuthorizeUri(RedirectUriString, parameters);
                var options = new WebAuthenticatorOptions
                {
                    Url = authorizationUri,
                    CallbackUrl = new Uri(RedirectUriString)
                };

                var result = await _authenticator.AuthenticateAsync(options, cancellationToken).ConfigureAwait(false);
                var queryString = result.Properties;
                var authCode = queryString.GetValueOrDefault("code");
                // A callback carrying no "code" key is treated as an error callback and decoded
                // from its error fields.
                if (authCode == null)
                {
                    return HandleErrorResponse(queryString);
                }

                // Reported only once the browser step has produced a code.
                progress.Report(ExternalAuthPhase.ServerSignIn);
                return await RedeemAuthCodeAsync(client, serverUri, authCode).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // RedeemAuthCodeAsync catches every exception itself, so this handler only sees
                // cancellation from building the client or the browser step.
                return ExternalAuthResult.Canceled();
            }
        }

        private async Task<ExternalAuthResult> RedeemAuthCodeAsync(OptimiCaptureClient client, Uri serverUri, string authCode)
        {
            try
            {
                // A device identifier already held by CredentialManager is reused, so signing in
                // again keeps the same value; the provider is asked only when none is held.
                var deviceIdentifier = CredentialManager.DeviceIdentifier ?? _deviceIdentityProvider.GetDeviceIdentifier();
                var emailAuthRequest = EmailAuthRequest.CreateFromEnvironment("-", "26.10", deviceIdentifier);
                var token = await client.OAuth2.AuthenticateAsync(emailAuthRequest, authCode, RedirectUriString).ConfigureAwait(false);
                // A null or invalid token is thrown as AuthServiceException, which the general
                // handler below turns into a dialog and a Failure result.
                if (token == null || !token.IsValid())
                {
                    throw new AuthServiceException("Invalid authentication response");
                }

                // The fresh token is attached before anything is saved, so the user info call is
                // authenticated with it; a null reply returns Failure with nothing stored.
                client.AuthenticationProvider = new TemporaryAuthenticationProvider(token);
                var userInfo = await client.UserInfo.GetUserInfoAsync().ConfigureAwait(false);
                if (userInfo == null)
                {
                    return ExternalAuthResult.Failure("Failed to get user info");
                }

                await _emailStore.UpdateAsync(userInfo.Email).ConfigureAwait(false);
                CredentialManager.SaveCredentials(serverUri, token, emailAuthRequest.DeviceIdentifier);
                _logger.LogDebug("Logged in as {Username}", userInfo.Email);
                return ExternalAuthResult.Success();
            }
            catch (OAuth2Exception oe)
            {
                var errorMessage = OAuthUtils.GetUserFriendlyMessage(oe);
                await _dialogService.ShowAlertAsync("Authentication failed", errorMessage, "OK").ConfigureAwait(false);
                return ExternalAuthResult.Failure(oe.Message);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Authentication failed");
                var errorMessage = "An error occurred during authentication: " + e.Message;
                await _dialogService.ShowAlertAsync("Authentication failed", errorMessage, "OK").ConfigureAwait(false);
                return ExternalAuthResult.Failure(e.Message);
            }
        }

        private ExternalAuthResult HandleErrorResponse(Dictionary<string, string> properties)
        {
            var error = properties.GetValueOrDefault("error");
            // access_denied is the OAuth2 error for a declined authorization, so it is reported as
            // a cancel rather than a failure.
            if (error == "access_denied")
            {
                return ExternalAuthResult.Canceled();
            }

            _logger.LogDebug("Response properties: {@Properties}", properties);
            // For example, a callback with neither code nor error ends as "An unexpected error
            // occurred - unknown error".
            error ??= "unknown error";
            var errorDescription = properties.GetValueOrDefault("error_description");
            if (!string.IsNullOrEmpty(errorDescription))
            {
                _logger.LogError("An unexpected error occurred during authorization - {Error} - {ErrorDescription}", error, errorDescription);
            }
            else
            {
                _logger.LogError("An unexpected error occurred during authorization - {Error}", error);
            }

            return ExternalAuthResult.Failure("An unexpected error occurred - " + error);
        }
    }
}
