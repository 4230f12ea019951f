/*
 * Signs a user in by email, either across a list of candidate servers or again on the saved
 * server, through an emailed-code exchange. Login tries each listed server in order and asks
 * whether the user exists. It stops at the first server where a code typed by the user yields a
 * valid OAuth2 token, and then stores the email and raises the login-success and manual sync
 * events. TryLogin keeps showing the code popup until a valid token arrives or the user cancels,
 * showing each failure in a dialog, and saves the credentials on success. Relogin reuses the
 * stored base URI and email without checking that the user exists. Logout clears the token, the
 * config and the stored email.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.Helper;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Impl;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Models;
using ZalnoBex.Event.Impl;
using ZalnoBex.Exceptions;
using ZalnoBex.Helpers;
using ZalnoBex.Helpers.Impl;
using ZalnoBex.ViewModels;
using ZalnoBex.Views;

namespace ZalnoBex.Services.Impl
{
    public class ServerDetectionLoginService : ILoginService
    {
        private readonly ISingletonStore<EmailDTO> _emailStore;
        private readonly IEventBus _eventBus;
        private readonly ILogger<ServerDetectionLoginService> _logger;
        private readonly IDialogService _dialogService;
        private readonly CodeViewModel _codeViewModel;
        private readonly IDeviceIdentityProvider _deviceIdentityProvider;

        /// <summary>
        /// Replaced on each ShowCodeView call, so it refers to the most recently shown code popup.
        /// </summary>
        public CodeView? CodeViewInstance { get; set; }
        public string Email
        {
            // Reads through the store on every access; nothing is cached in this class.
            get => _emailStore.Get().Email;
            set
            {
                // The setter changes the stored DTO and hands it back with Accept, so the store
                // must already hold a DTO for this to work.
                var emailDTO = _emailStore?.Get();
                emailDTO!.Email = value;
                _emailStore!.Accept(emailDTO);
            }
        }

        public ServerDetectionLoginService(
            ISingletonStore<EmailDTO> emailStore,
            IEventBus eventBus,
            ILogger<ServerDetectionLoginService> logger,
            IDialogService dialogService,
            CodeViewModel codeViewModel,
            IDeviceIdentityProvider deviceIdentityProvider)
        {
            _emailStore = emailStore;
            _eventBus = eventBus;
            _logger = logger;
            _dialogService = dialogService;
            _codeViewModel = codeViewModel;
            _deviceIdentityProvider = deviceIdentityProvider;
        }

        public bool IsLogged() => CredentialManager.Token is not null;

        public async Task Login(string userEmail, List<ServerLocation> targetServerLocations)
        {
            _logger.LogInformation("Login started.");

            var loginSuccess = false;
            // Servers are tried in list order; null entries and entries without a hostname are
            // skipped.
            foreach (var serverLocation in targetServerLocations)
            {
                if (serverLocation is null || string.IsNullOrEmpty(serverLocation.ServerHostname))
                {
                    continue;
                }

                var hostname = serverLocation.ServerHostname;
                try
                {
                    _logger.LogDebug("Attempting login on server {ServerHostname}", hostname);

                    // A bare hostname is given an https address before it is parsed as a Uri; an
                    // error here is caught below like any other, and the next server is tried.
                    var serverUri = new Uri(Commons.EnsureHttps(hostname));
                    var result = await TryLogin(serverUri, userEmail, checkUserExists: true);
                    if (result is null) // the user cancelled the code view: no other server, no message
                        return;
                    // A false result (user unknown) moves on to the next server.
                    loginSuccess = result.Value;

                    if (loginSuccess) // stop searching when a valid server is found
                        break;
                }
                catch (Exception ex)
                {
                    // An error on one server, such as a network failure, is logged and the loop
                    // goes on; loginSuccess stays false unless a later server succeeds.
                    _logger.LogError(ex, "Authentication failed for server {Hostname}", hostname);
                }
            }

            if (loginSuccess)
            {
                // The email is stored only after a successful login, by which point TryLogin has
                // already saved the token for that server.
                Email = userEmail;
                _logger.LogDebug("Logged in as {Username}", userEmail);
                _eventBus.Event(new LoginSuccessEvent());
                _eventBus.Event(new SynchronizePrintersEvent(manualTrigger: true));
            }
            else
            {
                // Reached when every server reported the user unknown, when every attempt threw,
                // or when the list had no usable entry.
                _eventBus.Event(new MessageEvent("Login failed - user not recognized", false));
                _logger.LogDebug("Login failed: unknown user");

            }
        }

        public async Task Relogin()
        {
            try
            {
                // Relogin targets only the base URI from the saved credentials and passes false,
                // so the user-exists check is skipped and the code step always runs.
                var serverUri = GetServerUri();
                // Comparing with true treats a cancelled popup (null) like a failure: no events
                // are raised and no alert is shown.
                if (await TryLogin(serverUri, Email, false) == true)
                {
                    _eventBus.Event(new LoginSuccessEvent());
                    _eventBus.Event(new SynchronizePrintersEvent(manualTrigger: true));
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Authentication failed");

                await _dialogService.ShowAlertAsync("Invalid AUTH", "Authentication failed.", "OK");
            }
        }

        /// <summary>
        /// False when the server does not know the user, null when the user cancelled the code view.
        /// </summary>
        private async Task<bool?> TryLogin(Uri serverUri, string username, bool checkUserExists)
        {
            using var client = new OptimiCaptureClient(serverUri, null);
            // A saved device identifier is reused when present, so every server sees the same one;
            // otherwise the provider supplies one.
            var deviceIdentifier = CredentialManager.DeviceIdentifier ?? _deviceIdentityProvider.GetDeviceIdentifier();

            var emailAuthRequest = EmailAuthRequest.CreateFromEnvironment(username, "26.10", deviceIdentifier);
            // Errors from this request are not caught in this method: Login logs them per server,
            // and Relogin shows an alert.
            var emailAuth = await client.EmailAuth.EmailAuth(emailAuthRequest);

            if (checkUserExists && !emailAuth.UserExists)
                return false;

            // The server decides how many characters the code has; both the popup and the length
            // check below use this value.
            var codeLength = emailAuth.Length;
            OAuth2Token? token = null;

            // Loops until a valid token arrives. A wrong code, a rejected authentication or any
            // other error shows an alert and reopens the popup.
            while (token is null || !token.IsValid())
            {
                try
                {
                    var codeResult = await ShowCodeView(codeLength);

                    // The popup yields a bool when cancelled, which ends the login as cancelled
                    // instead of looping.
                    if (codeResult is bool)
                    {
                        return null;
                    }

                    // A string of the wrong length, or any other non-string result such as null,
                    // throws here; the exception is caught below and the popup reopens.
                    if (codeResult is not string code || code.Length != codeLength)
                    {
                        throw new AuthServiceException("Make sure that the verification code is entered correctly and try again.");
                    }

                    token = await client.OAuth2.AuthenticateAsync(emailAuthRequest, emailAuth, code);

                    if (token is null || !token.IsValid())
                        throw new AuthServiceException("User was not authenticated to OptimiCapture server.");
                }
                catch (OAuth2Exception authEx)
                {
                    // OAuth2 errors get a readable message from OAuthUtils instead of the raw
                    // exception text, and they are not logged.
                    var msg = OAuthUtils.GetUserFriendlyMessage(authEx);
                    await _dialogService.ShowAlertAsync("Authentication failed", msg, "OK");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Authentication failed");

                    var msg = $"An error occurred during authentication: {ex.Message}";
                    await _dialogService.ShowAlertAsync("Authentication failed", msg, "OK");
                }
            }

            // The loop only exits with a valid token, so a non-null token is saved together with
            // the device identifier sent in the request.
            CredentialManager.SaveCredentials(serverUri, token, emailAuthRequest.DeviceIdentifier);
            _logger.LogDebug("Saving token for server {ServerUri}", serverUri);

            return true;
        }

        public void Logout()
        {
            CredentialManager.ClearToken();
            ConfigManager.ClearConfig();
            // Going through the Email setter means the stored DTO keeps an empty email rather than
            // being removed.
            Email = "";
        }

        private async Task<object?> ShowCodeView(int codeLength)
        {
            // The shared view model gets the code length before the view is built with it.
            _codeViewModel.CodeLength = codeLength;
            var codeView = new CodeView(_codeViewModel);
            CodeViewInstance = codeView;

            // The popup's result is returned untyped: TryLogin reads a bool as a cancel and a
            // string as the entered code.
            return await _dialogService.ShowPopupAsync(codeView);
        }

        private static Uri GetServerUri()
        {
            // Reads the base URI from the saved credentials rather than from any list of servers.
            return CredentialManager.BaseUri;
        }
    }
}
