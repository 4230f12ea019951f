#if MACCATALYST
using System;

namespace ZalnoBex.Helpers;

/// <summary>
/// Exception that is thrown when a process exits with a non-zero exit code.
/// </summary>
public sealed class ProcessExitCodeException : Exception
{

    /// <summary>
    /// Gets the exit code of the process.
    /// </summary>
    public int ExitCode { get; }

    /// <summary>
    /// Gets the error output of the process.
    /// </summary>
    public string ErrorOutput { get; }

    /// <summary>
    /// Initializes this instance with a given <paramref name="exitCode" /> and
    /// <paramref name="errorOutput" />.
    /// </summary>
    /// <param name="exitCode">Exit code of the process.</param>
    /// <param name="errorOutput">Error output of the process.</param>
    public ProcessExitCodeException(int exitCode, string errorOutput) :
        base($"The program terminated with exit code {exitCode}")
    {
        ExitCode = exitCode;
        ErrorOutput = errorOutput;
    }

}
#endif
