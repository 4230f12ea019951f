/*
 * Guesses the page description language of print data from at most its first 256 bytes. The path
 * overload reads that prefix and hands it to the span overload. That overload checks, in order,
 * for a PJL header, for the PDF, PostScript, PCL XL and PCL signatures, and finally whether every
 * byte looks like text.
 */
using System;
using System.IO;
using System.Text;
using ZenmeBex.Print.Pdl;

namespace ZenmeBex.Print;

/// <summary>Tells the page description language of print data from its first bytes.</summary>
public static class PdlHelper
{
    public static PageDescriptionLanguage Detect(string path)
    {
        var head = new byte[256];
        int length;
        using (var file = File.OpenRead(path))
        {
            // Only the bytes this single Read returns are examined, so a file shorter than 256
            // bytes gives a shorter span and an empty file gives Unknown.
            length = file.Read(head, 0, head.Length);
        }

        return Detect(head.AsSpan(0, length));
    }

    public static PageDescriptionLanguage Detect(ReadOnlySpan<byte> head)
    {
        var text = Encoding.ASCII.GetString(head);
        // A PJL job header names the language that follows it.
        if (text.StartsWith("\u001b%-12345X", StringComparison.Ordinal) || text.StartsWith("@PJL", StringComparison.Ordinal))
        {
            var enter = text.IndexOf("LANGUAGE", StringComparison.OrdinalIgnoreCase);
            // The search covers everything from the first LANGUAGE to the end of the prefix, so
            // later header text can also match. PCLXL is tested before PCL because "PCL" is
            // contained in "PCLXL".
            var language = enter < 0 ? string.Empty : text[enter..].ToUpperInvariant();
            if (language.Contains("PDF")) return PageDescriptionLanguage.Pdf;
            if (language.Contains("POSTSCRIPT")) return PageDescriptionLanguage.PostScript;
            if (language.Contains("PCLXL")) return PageDescriptionLanguage.PclXl;
            if (language.Contains("PCL")) return PageDescriptionLanguage.Pcl;
            // When no LANGUAGE value is recognised, a PDF or PostScript signature anywhere in the
            // prefix decides; otherwise the result is plain PJL.
            return text.Contains("%PDF-", StringComparison.Ordinal) ? PageDescriptionLanguage.Pdf
                : text.Contains("%!PS", StringComparison.Ordinal) ? PageDescriptionLanguage.PostScript
                : PageDescriptionLanguage.Pjl;
        }

        if (text.StartsWith("%PDF-", StringComparison.Ordinal)) return PageDescriptionLanguage.Pdf;
        if (text.StartsWith("%!", StringComparison.Ordinal) || text.StartsWith("\u0004%!", StringComparison.Ordinal)) return PageDescriptionLanguage.PostScript;
        if (text.StartsWith(") HP-PCL XL", StringComparison.Ordinal)) return PageDescriptionLanguage.PclXl;
        if (text.StartsWith("\u001bE", StringComparison.Ordinal) || text.StartsWith("\u001b&", StringComparison.Ordinal)) return PageDescriptionLanguage.Pcl;
        foreach (var b in head)
        {
            // Tab through carriage return (0x09 to 0x0D) and escape are allowed, as is every byte
            // from 0x20 up. Any other control byte marks the data as binary, which gives Unknown.
            if (b < 0x09 || (b > 0x0d && b < 0x20 && b != 0x1b))
                return PageDescriptionLanguage.Unknown;
        }

        return head.Length > 0 ? PageDescriptionLanguage.Text : PageDescriptionLanguage.Unknown;
    }

    /// <summary>The file extension for print data in the language, without the dot.</summary>
    public static string ToExtension(PageDescriptionLanguage pdl) => pdl switch
    {
        PageDescriptionLanguage.Pdf => "pdf",
        PageDescriptionLanguage.PostScript => "ps",
        PageDescriptionLanguage.Pcl => "pcl",
        PageDescriptionLanguage.PclXl => "pxl",
        PageDescriptionLanguage.Text => "txt",
        _ => "prn",
    };
}
