using Microsoft.Extensions.Logging;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Print.Ipp.Protocol;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Helper.Accounting;

/// <summary>How a job prints: copies, colour forced off, both sides.</summary>
public readonly struct DocumentAnalyzerOptions(int copies, bool forceGrayscale, bool isDuplex)
{
    public static DocumentAnalyzerOptions Default => new(1, false, false);

    public int Copies { get; } = copies;

    public bool ForceGrayscale { get; } = forceGrayscale;

    public bool IsDuplex { get; } = isDuplex;
}

/// <summary>The analyzer may not run: its licence was not accepted.</summary>
public sealed class DocumentAnalyzerNotAuthorizedException() : Exception("The document analyzer is not authorized")
{
}

/// <summary>The document is in a format that the analyzer can't read.</summary>
public sealed class DocumentFormatNotSupportedException(string message) : Exception(message)
{
    public DocumentFormatNotSupportedException() : this("The document format is not supported")
    {
    }
}

/// <summary>Sheets and pages of a job, split into normal and large pages.</summary>
public sealed class DocumentAnalysisResult
{
    public int NormalSheetCount { get; init; }
    public int NormalColorCount { get; init; }
    public int NormalGrayscaleCount { get; init; }
    public int LargeSheetCount { get; init; }
    public int LargeColorCount { get; init; }
    public int LargeGrayscaleCount { get; init; }
}

public interface IDocumentAnalyzer
{
    ValueTask<DocumentAnalysisResult> AnalyzeDocumentAsync(string filePath, DocumentAnalyzerOptions options,
        CancellationToken cancellationToken = default);
}

public interface IDocumentAnalyzerFactory
{
    ValueTask<IDocumentAnalyzer> CreateAnalyzerAsync(CancellationToken cancellationToken = default);
}

/// <summary>Reads a job's IPP attributes for delivery and analysis.</summary>
public interface IJobAttributesHelper
{
    Task<string> SerializeJobAttributesAsync(List<IppHeader> attributes);

    DocumentAnalyzerOptions GetJobAnalyzerOptions(IList<IppHeader> attributes);
}

public static class DocumentAnalyzerFactoryExtensions
{
    /// <summary>
    /// The page counts that the cloud keeps for a job printed to a virtual spooler; null when the
    /// document can't be analysed, so that the job is still delivered. Copies, sides and colour
    /// come from the job's IPP attributes when it has any.
    /// </summary>
    public static async Task<PageCountData?> GetVirtualSpoolerInfoAsync(this IDocumentAnalyzerFactory factory,
        FileUploadInfo fileInfo, IJobAttributesHelper jobAttributesHelper, ILogger logger)
    {
        try
        {
            var analyzer = await factory.CreateAnalyzerAsync().ConfigureAwait(false);
            var options = fileInfo.IppAttributes is { } attributes
                ? jobAttributesHelper.GetJobAnalyzerOptions(attributes)
                : DocumentAnalyzerOptions.Default;
            var result = await analyzer.AnalyzeDocumentAsync(fileInfo.InputFilePath, options)
                .ConfigureAwait(false);
            return new PageCountData
            {
                NormalSheets = result.NormalSheetCount,
                NormalColor = result.NormalColorCount,
                NormalBlackWhite = result.NormalGrayscaleCount,
                LargeSheets = result.LargeSheetCount,
                LargeColor = result.LargeColorCount,
                LargeBlackWhite = result.LargeGrayscaleCount,
            };
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to analyse the document {JobName}", fileInfo.DisplayName);
            return null;
        }
    }
}
