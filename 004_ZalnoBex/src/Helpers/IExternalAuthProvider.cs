using ZenmeBex.Sdk.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoBex.Helpers
{
    /// <summary>
    /// Describes which stage of external authentication is currently executing.
    /// Reported through the progress argument of <see cref="IFirstPartyAuthHelper.ExecuteAuthAsync"/>.
    /// </summary>
    public enum ExternalAuthPhase
    {
        /// <summary>
        /// The only phase reported is the sign-in against the server.
        /// </summary>
        ServerSignIn
    }
    public interface IExternalAuthProvider
    {
        /// <summary>
        /// When true, the UI is blocked while this provider authenticates.
        /// </summary>
        bool BlocksUI { get; }
        /// <summary>
        /// When <c>true</c>, the UI must always prompt the user for a destination server.
        /// </summary>
        bool ForceServerSelection { get; }
        string IconPath { get; }
        string LabelText { get; }
        /// <summary>
        /// Phases are reported through progress; the cancellation token lets the caller cancel the
        /// sign-in.
        /// </summary>
        Task<ExternalAuthResult> ExecuteAuthAsync(List<ServerLocation> targetServerLocations, string loginHint, IProgress<ExternalAuthPhase> progress, CancellationToken cancellationToken);
    }
}
