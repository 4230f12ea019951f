/*
 * Analyzes an uploaded print file to count its pages, then reports those counts to a remote
 * accounting server. The analyzer is created per call, and its options come from the job's IPP
 * attributes when present. If the document format is not supported, a warning is logged and
 * nothing is uploaded. Any other analyzer failure propagates to the caller. The entry is stamped
 * with the injected clock's time and sent through a client built from the current app context's
 * base URI.
 */
namespace ZalnoBex.Helpers;

using Microsoft.Extensions.Logging;
using ZenmeBex.Helper.Accounting;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Models;
using ZenmeBex.Sdk;
using ZenmeBex.Service;

/// <summary>
/// Handles accounting helper using remote server
/// </summary>
public sealed class CloudServerAccountingHelper : IAccountingHelper
{
    private readonly ILogger<CloudServerAccountingHelper> _logger;
    private readonly IClock _clock;
    private readonly IAppContextSupplier _contextSupplier;
    private readonly IJobAttributesHelper _jobAttributesHelper;
    private readonly IDocumentAnalyzerFactory _documentAnalyzerFactory;

    public CloudServerAccountingHelper(ILogger<CloudServerAccountingHelper> logger, IClock clock, IAppContextSupplier contextSupplier, IJobAttributesHelper jobAttributesHelper, IDocumentAnalyzerFactory documentAnalyzerFactory)
    {
        _logger = logger;
        _clock = clock;
        _contextSupplier = contextSupplier;
        _jobAttributesHelper = jobAttributesHelper;
        _documentAnalyzerFactory = documentAnalyzerFactory;
    }

    public async Task HandleAccountingAsync(ZenmeBex.PrinterManagement.FileUploadInfo file)
    {
        // Analyze
        var analyzer = await _documentAnalyzerFactory.CreateAnalyzerAsync().ConfigureAwait(false);
        // Uploads without IPP attributes fall back to the default analyzer options rather than
        // failing.
        var analyzerOptions = file.IppAttributes is { } attributes ? _jobAttributesHelper.GetJobAnalyzerOptions(attributes) : DocumentAnalyzerOptions.Default;
        DocumentAnalysisResult result;
        try
        {
            result = await analyzer.AnalyzeDocumentAsync(file.InputFilePath, analyzerOptions).ConfigureAwait(false);
        }
        catch (DocumentFormatNotSupportedException ex)
        {
            // Only the unsupported-format exception is handled here. The accounting entry for this
            // file is skipped entirely, and the method returns normally.
            _logger.LogWarning("Failed to save accounting - {ExceptionMessage}", ex.Message);
            return;
        }

        // Create entry
        var jobInfo = new MobileAccountingEntry
        {
            Title = file.DisplayName,
            Date = _clock.OffsetNow,
            NormalBlackWhite = result.NormalGrayscaleCount,
            NormalColor = result.NormalColorCount,
            NormalSheets = result.NormalSheetCount,
            LargeBlackWhite = result.LargeGrayscaleCount,
            LargeColor = result.LargeColorCount,
            LargeSheets = result.LargeSheetCount
        };
        // The request links the page counts to the target printer through the upload's printer id.
        var accountingRequest = new MobileAccountingRequest
        {
            DeviceId = file.PrinterId,
            JobInfo = jobInfo
        };

        var appContextInfo = _contextSupplier.GetAppContext();

        // A fresh client is built on every call and disposed when the method exits.
        using var client = new OptimiCaptureClient(appContextInfo.BaseUri, null);
        // The authentication provider wraps the same client and must be set before the upload call
        // below.
        client.AuthenticationProvider = new AuthenticationProvider(client);
        await client.Accounting.UploadAccountingEntry(accountingRequest).ConfigureAwait(false);
    }
}
