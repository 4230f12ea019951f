using System;

namespace ZalnoBex.Helpers.Impl
{
    /// <summary>
    /// Signals that interactive authentication is required
    /// </summary>
    public sealed class InteractiveAuthRequiredException : Exception
    {
        /// <summary>
        /// Carries no message or inner exception; the type alone tells callers to start interactive
        /// sign-in.
        /// </summary>
        public InteractiveAuthRequiredException()
        { }
    }
}
