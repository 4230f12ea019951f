/*
 * Request to analyze a document file. It carries the path, copy count, grayscale and duplex flags,
 * plus an optional authorization token.
 */
using System.Diagnostics.CodeAnalysis;
using ZenmeBex.Helper.Accounting;

namespace ZenmeBex.Ipc.Models;

public sealed class ServiceDocumentAnalyzerRequest
{
    public ServiceDocumentAnalyzerRequest() { }

    /// <summary>
    /// Copies the three print options from the options value. AuthorizationToken is left null and
    /// must be set separately.
    /// </summary>
    [SetsRequiredMembers]
    public ServiceDocumentAnalyzerRequest(string filePath, in DocumentAnalyzerOptions options)
    {
        FilePath = filePath;
        Copies = options.Copies;
        ForceGrayscale = options.ForceGrayscale;
        IsDuplex = options.IsDuplex;
    }

    public required string FilePath { get; set; }

    public required int Copies { get; set; }

    public required bool ForceGrayscale { get; set; }

    public required bool IsDuplex { get; set; }

    public string? AuthorizationToken { get; set; }
}
