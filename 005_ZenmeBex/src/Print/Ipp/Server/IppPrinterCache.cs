/*
 * Keeps the printers the IPP server answers for in a concurrent dictionary keyed by the
 * server-side printer id, and builds each printer's IPP description. Adding a printer pairs its OS
 * name and server info with an IppPrinterDevice built from the same values. The server looks a
 * printer up by the id in the request path and asks its device for attributes. The device builds
 * its full attribute list fresh on each request, then filters it by the names the client asked
 * for.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZenmeBex.Ipp;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Print.Ipp.Protocol;
using IppHeader = ZenmeBex.Print.Ipp.Protocol.IppHeader;

namespace ZenmeBex.Print.Ipp.Server;

/// <summary>The printers that the local IPP server serves, kept in memory.</summary>
public sealed class IppPrinterCache : IIppPrinterCache
{
    /// <summary>
    /// Keyed by InstalledPrinterServerInfo.Id. The concurrent dictionary lets printers be added
    /// while requests are looking them up.
    /// </summary>
    private readonly ConcurrentDictionary<int, IppCachedPrinter> _printers = new();

    /// <summary>
    /// Adds or replaces: a second call with the same id swaps in a new entry and a new device.
    /// </summary>
    public void AddPrinter(string cloudHostname, string nameInOs, InstalledPrinterServerInfo serverInfo)
        => _printers[serverInfo.Id] = new IppCachedPrinter(cloudHostname, nameInOs, serverInfo, new IppPrinterDevice(nameInOs, serverInfo));

    /// <summary>
    /// Adds only when the id is not yet cached. If a printer with that id already exists, it stays
    /// as it is and the new values are dropped.
    /// </summary>
    public void AddTemporaryPrinter(string cloudHostname, string nameInOs, InstalledPrinterServerInfo serverInfo)
        => _printers.TryAdd(serverInfo.Id, new IppCachedPrinter(cloudHostname, nameInOs, serverInfo, new IppPrinterDevice(nameInOs, serverInfo)));

    /// <summary>
    /// Completes synchronously. An unknown id yields null, which IppServer answers with a not-found
    /// status.
    /// </summary>
    public ValueTask<IppCachedPrinter?> GetPrinterAsync(int printerId)
        => ValueTask.FromResult(_printers.TryGetValue(printerId, out var printer) ? printer : null);
}

/// <summary>
/// The description of a cloud printer: a PDF printer with colour, both sides, A4 and Letter, as
/// CUPS needs it to set up a driverless queue.
/// </summary>
public sealed class IppPrinterDevice(string nameInOs, InstalledPrinterServerInfo serverInfo) : IIppPrinterDevice
{
    /// <summary>
    /// Names that stand for whole groups of attributes. Any one of them in a request returns the
    /// complete description.
    /// </summary>
    private static readonly string[] Groups = ["all", "printer-description", "job-template"];

    public Task<IppPrinterAttributes?> GetAttributesAsync(IEnumerable<string> requestedAttributes)
    {
        // Materialized once because it may be enumerated twice below.
        var requested = requestedAttributes.ToList();
        var all = Describe();
        // An empty request or one naming a group returns everything. Otherwise only the attributes
        // whose names were asked for come back, in description order. For example,
        // ["printer-name", "copies-default"] gives two headers, and a list of unknown names gives
        // an empty set rather than null.
        var selected = requested.Count == 0 || requested.Any(Groups.Contains)
            ? all
            : all.Where(a => requested.Contains(a.Name)).ToList();
        return Task.FromResult<IppPrinterAttributes?>(new IppPrinterAttributes(selected));
    }

    /// <summary>
    /// The codes in operations-supported are exactly those IppServer dispatches on.
    /// </summary>
    private List<IppHeader> Describe()
    {
        // Builds one media-col collection. The A4 keyword gets 21000 by 29700, which is 210 mm by
        // 297 mm in hundredths of a millimetre. Any other name gets Letter, 21590 by 27940: 8.5 in
        // by 11 in at 2540 per inch. All margins are zero, matching the margin-supported values
        // below.
        List<IppHeader> Media(string name) =>
        [
            new("media-size", IppTag.BegCollection, name == "iso_a4_210x297mm"
                ? new List<IppHeader> { new("x-dimension", IppTag.Integer, 21000), new("y-dimension", IppTag.Integer, 29700) }
                : new List<IppHeader> { new("x-dimension", IppTag.Integer, 21590), new("y-dimension", IppTag.Integer, 27940) }),
            new("media-top-margin", IppTag.Integer, 0),
            new("media-bottom-margin", IppTag.Integer, 0),
            new("media-left-margin", IppTag.Integer, 0),
            new("media-right-margin", IppTag.Integer, 0),
            new("media-source", IppTag.Keyword, "auto"),
            new("media-type", IppTag.Keyword, "stationery"),
        ];

        // printer-name carries the OS queue name and printer-info the server-side name. The
        // default and ready media entries all point at A4, while media-col-database also lists
        // Letter.
        return
        [
            new("printer-name", IppTag.Name, nameInOs),
            new("printer-info", IppTag.Text, serverInfo.Name),
            new("printer-make-and-model", IppTag.Text, "ZenmeBex Cloud Printer"),
            new("printer-state", IppTag.Enum, 3),
            new("printer-state-reasons", IppTag.Keyword, "none"),
            new("printer-is-accepting-jobs", IppTag.Boolean, true),
            new("ipp-versions-supported", IppTag.Keyword, "1.1", "2.0"),
            new("operations-supported", IppTag.Enum, 0x02, 0x04, 0x08, 0x09, 0x0a, 0x0b),
            new("charset-configured", IppTag.Charset, "utf-8"),
            new("charset-supported", IppTag.Charset, "utf-8"),
            new("natural-language-configured", IppTag.NaturalLanguage, "en"),
            new("generated-natural-language-supported", IppTag.NaturalLanguage, "en"),
            new("document-format-default", IppTag.MimeMediaType, "application/pdf"),
            new("document-format-supported", IppTag.MimeMediaType, "application/pdf", "application/octet-stream"),
            new("pdl-override-supported", IppTag.Keyword, "attempted"),
            new("compression-supported", IppTag.Keyword, "none"),
            new("color-supported", IppTag.Boolean, true),
            new("copies-default", IppTag.Integer, 1),
            new("copies-supported", IppTag.RangeOfInteger, new IppRange(1, 999)),
            new("sides-default", IppTag.Keyword, "one-sided"),
            new("sides-supported", IppTag.Keyword, "one-sided", "two-sided-long-edge", "two-sided-short-edge"),
            new("print-color-mode-default", IppTag.Keyword, "color"),
            new("print-color-mode-supported", IppTag.Keyword, "auto", "color", "monochrome"),
            new("print-quality-default", IppTag.Enum, 4),
            new("print-quality-supported", IppTag.Enum, 3, 4, 5),
            new("finishings-default", IppTag.Enum, 3),
            new("finishings-supported", IppTag.Enum, 3),
            new("orientation-requested-default", IppTag.Enum, 3),
            new("orientation-requested-supported", IppTag.Enum, 3, 4),
            new("printer-resolution-default", IppTag.Resolution, new IppResolution(300, 300, 3)),
            new("printer-resolution-supported", IppTag.Resolution, new IppResolution(300, 300, 3)),
            new("media-default", IppTag.Keyword, "iso_a4_210x297mm"),
            new("media-supported", IppTag.Keyword, "iso_a4_210x297mm", "na_letter_8.5x11in"),
            new("media-ready", IppTag.Keyword, "iso_a4_210x297mm"),
            new("media-col-default", IppTag.BegCollection, Media("iso_a4_210x297mm")),
            new("media-col-ready", IppTag.BegCollection, Media("iso_a4_210x297mm")),
            new("media-col-database", IppTag.BegCollection, Media("iso_a4_210x297mm"), Media("na_letter_8.5x11in")),
            new("media-source-supported", IppTag.Keyword, "auto"),
            new("media-type-supported", IppTag.Keyword, "stationery"),
            new("media-bottom-margin-supported", IppTag.Integer, 0),
            new("media-top-margin-supported", IppTag.Integer, 0),
            new("media-left-margin-supported", IppTag.Integer, 0),
            new("media-right-margin-supported", IppTag.Integer, 0),
            new("multiple-document-handling-supported", IppTag.Keyword, "separate-documents-uncollated-copies", "separate-documents-collated-copies"),
            new("job-creation-attributes-supported", IppTag.Keyword, "copies", "sides", "print-color-mode", "print-quality", "media", "media-col", "finishings", "orientation-requested"),
            new("pdf-versions-supported", IppTag.Keyword, "adobe-1.7", "iso-32000-1_2008"),
            new("queued-job-count", IppTag.Integer, 0),
        ];
    }
}
