/*
 * Adapts an injected first-party authentication helper to the external provider contract. It takes
 * exactly one target server location, builds a URI from its hostname via Commons.EnsureHttps, and
 * forwards it with forced authentication and the caller's login hint.
 */
using ZenmeBex.Helper;
using ZenmeBex.Models;
using ZenmeBex.Sdk.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoBex.Helpers.Impl
{
    /// <summary>
    /// Implements an authentication provider that uses the standard ZenmeBex API via the
    /// web authentication flow (/authorize 1st party endpoint)
    /// </summary>
    public sealed class ZenmeBexAuthProvider : IExternalAuthProvider
    {
        private readonly IFirstPartyAuthHelper _authHelper;

        public bool BlocksUI => false;
        public bool ForceServerSelection => true;
        public string IconPath => "webauth.png";
        public string LabelText => "Web authentication";

        public ZenmeBexAuthProvider(IFirstPartyAuthHelper authHelper)
        {
            _authHelper = authHelper;
        }

        public async Task<ExternalAuthResult> ExecuteAuthAsync(List<ServerLocation>? targetServerLocations,
            string? loginHint, IProgress<ExternalAuthPhase>? progress, CancellationToken cancellationToken)
        {
            // A null list, zero or several entries, or a null single entry all return a failure
            // prompt instead of throwing; the pattern also binds the lone entry to location.
            if (targetServerLocations == null || targetServerLocations.Count != 1 ||
                targetServerLocations[0] is not { } location)
            {
                return ExternalAuthResult.Failure("Please select a server location.");
            }

            var serverUri = new Uri(Commons.EnsureHttps(location.ServerHostname)!);
            var authParams = new AuthorizeEndpointParameters
            {
                ForceAuth = true,
                LoginHint = loginHint
            };

            // The helper's result is returned unchanged, and ConfigureAwait(false) lets the
            // continuation run without the captured context.
            return await _authHelper.ExecuteAuthAsync(serverUri, authParams, progress, cancellationToken).ConfigureAwait(false);
        }
    }
}
