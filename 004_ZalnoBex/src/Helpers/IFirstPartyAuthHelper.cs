/*
 * Runs an authorize-endpoint sign-in against one server URI, reporting its phase through a
 * progress callback and accepting cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenmeBex.Models;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Helpers
{
    public interface IFirstPartyAuthHelper
    {
        Task<ExternalAuthResult> ExecuteAuthAsync(Uri serverUri, AuthorizeEndpointParameters parameters, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken);
    }
}
