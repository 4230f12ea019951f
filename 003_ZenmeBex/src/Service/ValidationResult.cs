/*
 * Carries the outcome of a validation: success, or failure with a message. HasError reports
 * failure and hands out the message in a single call. default(ValidationResult) skips the
 * constructors, so its IsSuccess is false and its ErrorMessage is null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace ZalnoBex.Services;

public readonly struct ValidationResult
{
    public readonly bool IsSuccess;
    public readonly string? ErrorMessage;

    public ValidationResult()
    {
        ErrorMessage = null;
        IsSuccess = true;
    }

    public ValidationResult(string errorMessage)
    {
        IsSuccess = false;
        ErrorMessage = errorMessage;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValidationResult Success() => new();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ValidationResult Error(string message) => new(message);

    /// <summary>
    /// Returns true when validation failed. ErrorMessage is copied out whatever the outcome, so it
    /// is null on success.
    /// </summary>
    public bool HasError([NotNullWhen(true)] out string? errorMessage)
    {
        errorMessage = ErrorMessage;
        return !IsSuccess;
    }
}
