/*
 * Result of a document analysis request. Each static factory sets one status and only the payload
 * that status uses. The Is* methods let a caller test for one outcome and receive its payload
 * through an out parameter in a single call.
 */
using System.Diagnostics.CodeAnalysis;
using ZenmeBex.Helper.Accounting;

namespace ZenmeBex.Ipc.Models;

public sealed class ServiceDocumentAnalyzerResponse
{
    /// <summary>
    /// SetsRequiredMembers lets the factories use object initializers for just the optional payload
    /// fields, since Status is already set here.
    /// </summary>
    [SetsRequiredMembers]
    public ServiceDocumentAnalyzerResponse(ServiceDocumentAnalyzerStatus status)
    {
        Status = status;
    }

    public required ServiceDocumentAnalyzerStatus Status { get; set; }

    public string? ErrorMessage { get; set; }

    public DocumentAnalysisResult? AnalysisResult { get; set; }

    public static ServiceDocumentAnalyzerResponse Success(DocumentAnalysisResult result) =>
        new(ServiceDocumentAnalyzerStatus.Success)
        {
            AnalysisResult = result,
        };

    public static ServiceDocumentAnalyzerResponse NotAuthorized() =>
        new(ServiceDocumentAnalyzerStatus.NotAuthorized);

    public static ServiceDocumentAnalyzerResponse Error(string message) =>
        new(ServiceDocumentAnalyzerStatus.GenericError)
        {
            ErrorMessage = message,
        };

    public static ServiceDocumentAnalyzerResponse UnsupportedFormat(string message) =>
        new(ServiceDocumentAnalyzerStatus.UnsupportedFormat)
        {
            ErrorMessage = message,
        };


    public bool IsNotAuthorized => Status == ServiceDocumentAnalyzerStatus.NotAuthorized;

    /// <summary>
    /// Returns true only when the status is Success and a result is present. A Success response
    /// with a null result yields false, though result is still assigned.
    /// </summary>
    public bool IsSuccess([NotNullWhen(true)] out DocumentAnalysisResult? result)
    {
        result = AnalysisResult;
        return Status == ServiceDocumentAnalyzerStatus.Success && result is not null;
    }

    /// <summary>
    /// Both conditions must hold, so a GenericError without a message reports false here.
    /// IsUnsupportedFormat follows the same rule for its own status.
    /// </summary>
    public bool IsError([NotNullWhen(true)] out string? message)
    {
        message = ErrorMessage;
        return Status == ServiceDocumentAnalyzerStatus.GenericError && ErrorMessage is not null;
    }

    public bool IsUnsupportedFormat([NotNullWhen(true)] out string? message)
    {
        message = ErrorMessage;
        return Status == ServiceDocumentAnalyzerStatus.UnsupportedFormat && ErrorMessage is not null;
    }
}
