/*
 * Asks the cached IPP printer for five queue default attributes and turns them into PPD option
 * name/value pairs, plus the raw finishings enums, wrapped in PpdDefaults. GetDefaultsAsync
 * handles the lookup. An unknown printer, a missing response or any failure other than
 * cancellation gives PpdDefaults.Empty, so callers never get an error from it. MapOverrides
 * translates sides, color mode, quality and the media collection. It adds an option only when a
 * value is present and can be mapped; a keyword or enum it cannot map is logged at debug level and
 * left out.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using ZenmeBex.Ipp;
using ZenmeBex.Helper;
using ZenmeBex.Print.Ipp.Protocol;

namespace ZenmeBex.PrinterManagement;

/// <summary>
/// Reads the IPP attributes of an installed queue and maps them to lp option default values.
/// </summary>
public sealed partial class PpdDefaultsProvider
{
    /// <summary>
    /// These are the IPP print-quality enum values for draft, normal and high; the quality switch
    /// in MapOverrides maps them to option values.
    /// </summary>
    private const int CupsQualityDraft = 3;
    private const int CupsQualityNormal = 4;
    private const int CupsQualityHigh = 5;

    /// <summary>
    /// Only these attributes are requested, and MapOverrides reads only from them.
    /// </summary>
    private static readonly string[] QueueDefaultAttributes =
    [
        "sides-default",
        "finishings-default",
        "media-col-default",
        "print-quality-default",
        "print-color-mode-default"
    ];

    private readonly ILogger<PpdDefaultsProvider> _logger;
    private readonly IIppPrinterCache _printerCache;

    public PpdDefaultsProvider(ILogger<PpdDefaultsProvider> logger, IIppPrinterCache printerCache)
    {
        _logger = logger;
        _printerCache = printerCache;
    }

    /// <summary>
    /// Reads the default options of the printer with the provided spooler id.
    /// </summary>
    /// <param name="printerId">The spooler id of the printer.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> to observe while waiting for the task to complete.</param>
    /// <returns>The default options; empty if the printer is unknown or its attributes are unavailable.</returns>
    public async ValueTask<PpdDefaults> GetDefaultsAsync(int printerId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The catch filter lets OperationCanceledException through, so a token cancelled
            // before the lookup ends the call with an exception, not with Empty.
            cancellationToken.ThrowIfCancellationRequested();

            var cachedPrinter = await _printerCache.GetPrinterAsync(printerId).ConfigureAwait(false);
            if (cachedPrinter is null)
            {
                return PpdDefaults.Empty;
            }

            // WaitAsync cancels only the wait; the attribute request itself is not given the
            // token.
            var response = await cachedPrinter.PrinterDevice.GetAttributesAsync(QueueDefaultAttributes)
                .WaitAsync(cancellationToken).ConfigureAwait(false);

            var attributes = response?.Headers;
            if (attributes is null)
            {
                return PpdDefaults.Empty;
            }

            // Finishings are passed on as raw enum values next to the mapped option dictionary,
            // not translated into options.
            return new(MapOverrides(attributes, printerId), attributes.GetEnums("finishings-default"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to read the IPP defaults of printer {PrinterId}", printerId);
            return PpdDefaults.Empty;
        }
    }

    private Dictionary<string, string> MapOverrides(IList<IppHeader> attributes, int printerId)
    {
        var options = new Dictionary<string, string>();

        // For example "two-sided-long-edge" sets Duplex to "DuplexNoTumble"; an unknown keyword
        // reaches Set with null, is logged and adds no Duplex entry.
        if (attributes.GetKeyword("sides-default") is { } sides)
        {
            Set("Duplex", sides, sides switch
            {
                "one-sided" => "None",
                "two-sided-long-edge" => "DuplexNoTumble",
                "two-sided-short-edge" => "DuplexTumble",
                _ => null
            });
        }

        // Only a monochrome mode adds an entry (ColorModel "Gray"); any other color mode adds
        // nothing and is not logged.
        if (attributes.GetKeyword("print-color-mode-default") is { } colorMode
            && PrintColorMode.IsMonochrome(colorMode))
        {
            options["ColorModel"] = "Gray";
        }

        // The pattern only matches an int value. For example 4 maps to "Normal", while 7 is logged
        // with the text "7" and adds no entry.
        if (attributes.GetValue("print-quality-default") is int quality)
        {
            Set("cupsPrintQuality", quality.ToString(), quality switch
            {
                CupsQualityDraft => "Draft",
                CupsQualityNormal => "Normal",
                CupsQualityHigh => "High",
                _ => null
            });
        }

        // The media source and media type keywords are copied as they are, without mapping or
        // logging.
        if (attributes.GetCollection("media-col-default") is { } media)
        {
            if (media.GetKeyword("media-source") is { } source)
            {
                options["InputSlot"] = source;
            }

            if (media.GetKeyword("media-type") is { } type)
            {
                options["MediaType"] = type;
            }
        }

        return options;

        // This local function writes into the enclosing options dictionary and logs with the
        // enclosing printerId when the mapped value is null.
        void Set(string option, string ippValue, string? value)
        {
            if (value is null)
            {
                LogUnmappedOptionValue(option, ippValue, printerId);
                return;
            }

            options[option] = value;
        }
    }

    [LoggerMessage(LogLevel.Debug, "Unmapped {Option} value {Value} of printer {PrinterId}")]
    private partial void LogUnmappedOptionValue(string option, string value, int printerId);
}
