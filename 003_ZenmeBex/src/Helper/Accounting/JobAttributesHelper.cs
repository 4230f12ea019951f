using ZenmeBex.Ipp;
using ZenmeBex.Print.Ipp.Protocol;

namespace ZenmeBex.Helper.Accounting;

/// <summary>
/// Reads the job template attributes of an IPP job: its print response carries them in the IPP
/// encoding (Base64), and its page counts depend on its copies, sides and colour mode.
/// </summary>
public sealed class JobAttributesHelper : IJobAttributesHelper
{
    public async Task<string> SerializeJobAttributesAsync(List<IppHeader> attributes)
    {
        var data = await JobAttributesSerializer.SerializeJobAttributesAsync(attributes).ConfigureAwait(false);
        return Convert.ToBase64String(data);
    }

    /// <summary>
    /// An attribute the job does not carry keeps its default: one copy, one-sided, in colour.
    /// </summary>
    public DocumentAnalyzerOptions GetJobAnalyzerOptions(IList<IppHeader> attributes)
    {
        var copies = attributes.GetValue("copies") is int count and > 0 ? count : 1;
        var isDuplex = attributes.GetKeyword("sides") is { } sides && sides.StartsWith("two-sided", StringComparison.Ordinal);
        var forceGrayscale = attributes.GetKeyword("print-color-mode") is { } colorMode && PrintColorMode.IsMonochrome(colorMode);
        return new DocumentAnalyzerOptions(copies, forceGrayscale, isDuplex);
    }
}
