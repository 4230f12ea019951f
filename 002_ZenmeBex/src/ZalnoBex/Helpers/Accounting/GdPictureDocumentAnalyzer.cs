/*
 * Counts the sheets a print job will use, split into normal and large pages and into color and
 * grayscale, for a PDF, a PostScript file or an image file GdPicture can open.
 * AnalyzeDocumentAsync picks a path by file extension. PDFs are read page by page, and PostScript
 * is first converted to a temporary PDF and then read the same way. Everything else is loaded as a
 * possibly multi-page image. Each page's size and grayscale state are fed into one
 * PageCountHelper, whose totals are multiplied by the copy count at the end, and any GdPicture
 * status other than OK stops the analysis with an exception.
 */
using GdPicture14;
using ZenmeBex.Helper.Accounting;
using DocumentFormat = GdPicture14.DocumentFormat;

namespace ZalnoBex.Helpers.Accounting;

public sealed class GdPictureDocumentAnalyzer : IDocumentAnalyzer
{
    /// <summary>
    /// Thresholds in inches: a page counts as large only when its longer side is above 14.5 and its
    /// shorter side is above 9, in either orientation.
    /// </summary>
    private const double LargePageLongDimension = 14.5;
    private const double LargePageShortDimension = 9;
    /// <summary>
    /// Resolution of the page image rendered from a PDF; that image is used only for the grayscale
    /// check, while the page size comes from GetPageWidth and GetPageHeight.
    /// </summary>
    private const int PdfRenderDpi = 72;

    public ValueTask<DocumentAnalysisResult> AnalyzeDocumentAsync(string filePath, DocumentAnalyzerOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        // One helper collects every page of this call, and its duplex flag decides how pages pair
        // onto sheets.
        var helper = new PageCountHelper(options.IsDuplex);
        // The extension test ignores case, so report.PDF takes the PDF path; the file content is
        // not inspected to choose the path.
        if (Path.GetExtension(filePath.AsSpan()).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            AnalyzePdf(filePath, options.ForceGrayscale, helper);
        }
        else if (Path.GetExtension(filePath.AsSpan()).Equals(".ps", StringComparison.OrdinalIgnoreCase))
        {
            AnalyzeDocumentWithConversion(filePath, options.ForceGrayscale, helper, DocumentFormat.DocumentFormatPS);
        }
        else
        {
            AnalyzeDocument(filePath, options.ForceGrayscale, helper);
        }
        // Copies scale every total, e.g. 3 normal sheets with Copies = 2 give NormalSheetCount =
        // 6.
        var result = helper.ToResult(options.Copies);
        return ValueTask.FromResult(result);
    }

    private static void AnalyzePdf(string filePath, bool forceGrayscale, PageCountHelper helper)
    {
        using var pdf = new GdPicturePDF();
        pdf.LoadFromFileEx(filePath, false).Assert("Failed to load PDF file");
        // Switching to inches makes GetPageWidth and GetPageHeight below return inches, the unit
        // IsLargePage compares against.
        pdf.SetMeasurementUnit(PdfMeasurementUnit.PdfMeasurementUnitInch);
        pdf.AssertStatus("Failed to set PDF measurement unit");

        var pageCount = pdf.GetPageCount();
        pdf.AssertStatus("Failed to get PDF page count");

        using var gdImaging = new GdPictureImaging();
        // GdPicture page numbers start at 1, so the loop runs from 1 to pageCount inclusive; a
        // page count of 0 adds nothing.
        for (var page = 1; page <= pageCount; page++)
        {
            pdf.SelectPage(page).Assert("Failed to load PDF page");

            var imageId = pdf.RenderPageToGdPictureImage(PdfRenderDpi, true, 0d);
            // The status check sits inside try so the rendered image is released even when
            // rendering or a later call throws.
            try
            {
                pdf.AssertStatus("Failed to render PDF page");

                var width = pdf.GetPageWidth();
                pdf.AssertStatus("Failed to get page width");

                var height = pdf.GetPageHeight();
                pdf.AssertStatus("Failed to get page height");

                var isLargePage = IsLargePage(width, height);
                // ForceGrayscale short-circuits the pixel check and counts every page as
                // grayscale.
                var isGrayscale = forceGrayscale || gdImaging.IsGrayscale(imageId);
                helper.AddPage(isLargePage, isGrayscale);
            }
            finally
            {
                if (imageId != 0)
                {
                    GdPictureDocumentUtilities.DisposeImage(imageId);
                }
            }
        }
    }

    private static void AnalyzeDocumentWithConversion(string filePath, bool forceGrayscale, PageCountHelper helper, DocumentFormat format)
    {
        // The temporary PDF sits next to the source with the same base name, e.g. /jobs/a.ps
        // becomes /jobs/a.pdf.
        string pdfPath = GetPdfPath(filePath);
        try
        {
            // The converter block ends, closing both streams, before AnalyzePdf opens the
            // converted PDF from disk.
            using (var converter = new GdPictureDocumentConverter())
            {
                using var pdfFile = new FileStream(pdfPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                using var psFile = File.OpenRead(filePath);
                converter.ConvertToPDF(psFile, format, pdfFile, PdfConformance.PdfALevelUnknown)
                    .Assert("Failed to convert to PDF");
            }
            AnalyzePdf(pdfPath, forceGrayscale, helper);
        }
        finally
        {
            // The temporary PDF is deleted whether conversion and analysis succeed or throw.
            File.Delete(pdfPath);
        }
    }

    private static void AnalyzeDocument(string filePath, bool forceGrayscale, PageCountHelper helper)
    {
        using var gdImaging = new GdPictureImaging();
        var imageId = gdImaging.CreateGdPictureImageFromFile(filePath, false);
        // The load status is read once and drives the switch below instead of an Assert, so format
        // errors get their own exception type.
        var status = gdImaging.GetStat();
        switch (status)
        {
            case GdPictureStatus.OK:
            {
                try
                {
                    var pageCount = gdImaging.GetPageCount(imageId);
                    gdImaging.AssertStatus("Failed to get image page count");

                    // Each page is selected in turn so the width, height and grayscale calls below
                    // apply to that page.
                    for (var page = 1; page <= pageCount; page++)
                    {
                        gdImaging.SelectPage(imageId, page).Assert("Failed to select page");

                        var width = gdImaging.GetWidthInches(imageId);
                        gdImaging.AssertStatus("Failed to get image width");

                        var height = gdImaging.GetHeightInches(imageId);
                        gdImaging.AssertStatus("Failed to get image height");

                        var isLargePage = IsLargePage(width, height);
                        var isGrayscale = forceGrayscale || gdImaging.IsGrayscale(imageId);
                        helper.AddPage(isLargePage, isGrayscale);
                    }

                    // Returning inside try still runs the finally block, which releases the loaded
                    // image.
                    return;
                }
                finally
                {
                    gdImaging.ReleaseGdPictureImage(imageId);
                }
            }
            // Files GdPicture cannot read as an image are reported as an unsupported format rather
            // than as a GdPicture error.
            case GdPictureStatus.DocumentNeedCorrection:
            case GdPictureStatus.BAD_FILE_FORMAT:
                throw new DocumentFormatNotSupportedException();

            default:
                // Any other load failure carries its GdPicture status in the message.
                throw new GdPictureException(status, "Failed to open image file");
        }
    }

    /// <summary>
    /// Example: a file /jobs/a.ps yields /jobs/a.pdf.
    /// </summary>
    private static string GetPdfPath(string filePath)
    {
        var folder = Path.GetDirectoryName(filePath.AsSpan());
        var fileName = Path.GetFileNameWithoutExtension(filePath.AsSpan());
        return $"{folder}/{fileName}.pdf";
    }

    /// <summary>
    /// Used for image sizes; e.g. 10 by 15 inches is large, while 8.5 by 14 is not because 14 is
    /// not above 14.5.
    /// </summary>
    private static bool IsLargePage(float widthInInches, float heightInInches)
    {
        return (widthInInches > LargePageShortDimension && heightInInches > LargePageLongDimension)
               || (widthInInches > LargePageLongDimension && heightInInches > LargePageShortDimension);
    }

    /// <summary>
    /// Used for PDF page sizes with the same rule; e.g. 17 by 11 is large since 17 &gt; 14.5 and 11
    /// &gt; 9.
    /// </summary>
    private static bool IsLargePage(double widthInInches, double heightInInches)
    {
        return (widthInInches > LargePageShortDimension && heightInInches > LargePageLongDimension)
               || (widthInInches > LargePageLongDimension && heightInInches > LargePageShortDimension);
    }
}
