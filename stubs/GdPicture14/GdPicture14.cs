// Stand-in for the commercial GdPicture14 library: the members that the worker's document
// analyzer calls. PDF pages, their sizes and their colour come from PdfPig; other formats are
// reported as BAD_FILE_FORMAT. LicenseManager accepts no key.
using System.Collections.Concurrent;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics.Colors;

namespace GdPicture14;

public enum GdPictureStatus
{
    OK = 0,
    InvalidParameter = 2,
    FileNotFound = 10,
    BAD_FILE_FORMAT = 14,
    UnsupportedFeature = 16,
    DocumentNeedCorrection = 83,
    NotInitialized = 100,
}

public enum PdfMeasurementUnit
{
    PdfMeasurementUnitInch = 3,
}

public enum DocumentFormat
{
    DocumentFormatPS = 2,
}

public enum PdfConformance
{
    PdfALevelUnknown = 0,
}

/// <summary>The licence of the library; this stand-in has no key that it accepts.</summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Every key throws here, whereas GdPicture's RegisterKEY reports an accepted or rejected key
    /// through its bool return value.
    /// </summary>
    public bool RegisterKEY(string key) => throw new InvalidOperationException("The license key is not valid.");
}

/// <summary>The pages rendered by <see cref="GdPicturePDF.RenderPageToGdPictureImage"/>, by image id.</summary>
internal static class Images
{
    private static int _lastId;
    private static readonly ConcurrentDictionary<int, (double WidthInches, double HeightInches, bool IsGrayscale)> Store = new();

    public static int Add(double widthInches, double heightInches, bool isGrayscale)
    {
        var id = Interlocked.Increment(ref _lastId);
        Store[id] = (widthInches, heightInches, isGrayscale);
        return id;
    }

    public static bool TryGet(int id, out (double WidthInches, double HeightInches, bool IsGrayscale) image) => Store.TryGetValue(id, out image);

    public static bool Remove(int id) => Store.TryRemove(id, out _);
}

public sealed class GdPicturePDF : IDisposable
{
    private PdfDocument? _document;
    private Page? _page;
    private double _unit = 1;
    private GdPictureStatus _status;

    public GdPictureStatus GetStat() => _status;

    public GdPictureStatus LoadFromFileEx(string filePath, bool loadInMemory)
    {
        try
        {
            _document = PdfDocument.Open(filePath);
            return _status = GdPictureStatus.OK;
        }
        catch (FileNotFoundException)
        {
            return _status = GdPictureStatus.FileNotFound;
        }
        catch (Exception)
        {
            return _status = GdPictureStatus.BAD_FILE_FORMAT;
        }
    }

    public void SetMeasurementUnit(PdfMeasurementUnit unit)
    {
        _unit = unit == PdfMeasurementUnit.PdfMeasurementUnitInch ? 1 / 72d : 1;
        _status = GdPictureStatus.OK;
    }

    public int GetPageCount()
    {
        _status = _document is null ? GdPictureStatus.NotInitialized : GdPictureStatus.OK;
        return _document?.NumberOfPages ?? 0;
    }

    public GdPictureStatus SelectPage(int page)
    {
        if (_document is null || page < 1 || page > _document.NumberOfPages)
            return _status = GdPictureStatus.InvalidParameter;
        _page = _document.GetPage(page);
        return _status = GdPictureStatus.OK;
    }

    public float GetPageWidth() => Measure(p => p.Width);

    public float GetPageHeight() => Measure(p => p.Height);

    /// <summary>Describes the selected page as an image: its size and whether it has any colour.</summary>
    public int RenderPageToGdPictureImage(int dpi, bool renderFormFields, double rotation)
    {
        if (_page is null)
        {
            _status = GdPictureStatus.NotInitialized;
            return 0;
        }

        // The dpi, form-field and rotation arguments are ignored and no pixels are produced: only
        // the page size in inches (72 points each) and a grayscale flag are stored, whereas
        // GdPicture renders the page to a bitmap at that resolution.
        _status = GdPictureStatus.OK;
        return Images.Add(_page.Width / 72, _page.Height / 72, IsGrayscale(_page));
    }

    private float Measure(Func<Page, double> dimension)
    {
        _status = _page is null ? GdPictureStatus.NotInitialized : GdPictureStatus.OK;
        return _page is null ? 0 : (float)(dimension(_page) * _unit);
    }

    private static bool IsGrayscale(Page page)
    {
        foreach (var letter in page.Letters)
        {
            if (!IsGray(letter.Color))
                return false;
        }

        foreach (var path in page.Paths)
        {
            if ((path.IsFilled && !IsGray(path.FillColor)) || (path.IsStroked && !IsGray(path.StrokeColor)))
                return false;
        }

        return page.GetImages().All(IsGray);
    }

    private static bool IsGray(IColor? color)
    {
        if (color is null)
            return true;
        var (r, g, b) = color.ToRGBValues();
        return Math.Abs(r - g) < 0.01 && Math.Abs(g - b) < 0.01;
    }

    private static bool IsGray(IPdfImage image)
    {
        if (image.IsImageMask || image.ColorSpaceDetails is not { } colorSpace || colorSpace.NumberOfColorComponents == 1)
            return true;
        if (colorSpace.NumberOfColorComponents != 3 || image.BitsPerComponent != 8 || !image.TryGetBytesAsMemory(out var memory))
            return false;

        var samples = memory.Span;
        for (var i = 0; i + 2 < samples.Length; i += 3)
        {
            if (samples[i] != samples[i + 1] || samples[i + 1] != samples[i + 2])
                return false;
        }

        return true;
    }

    public void Dispose() => _document?.Dispose();
}

public sealed class GdPictureImaging : IDisposable
{
    private GdPictureStatus _status;

    public GdPictureStatus GetStat() => _status;

    /// <summary>Only the pages rendered from a PDF are images here; image files are not read.</summary>
    public int CreateGdPictureImageFromFile(string filePath, bool directAccess)
    {
        // No file is ever decoded, so the result is always 0: FileNotFound when the path is
        // missing and BAD_FILE_FORMAT otherwise, whereas GdPicture loads image files and returns a
        // non-zero image id.
        _status = File.Exists(filePath) ? GdPictureStatus.BAD_FILE_FORMAT : GdPictureStatus.FileNotFound;
        return 0;
    }

    public bool IsGrayscale(int imageId) => Get(imageId).IsGrayscale;

    public int GetPageCount(int imageId) => Images.TryGet(imageId, out _) ? 1 : 0;

    public GdPictureStatus SelectPage(int imageId, int page)
        => _status = Images.TryGet(imageId, out _) && page == 1 ? GdPictureStatus.OK : GdPictureStatus.InvalidParameter;

    public float GetWidthInches(int imageId) => (float)Get(imageId).WidthInches;

    public float GetHeightInches(int imageId) => (float)Get(imageId).HeightInches;

    public GdPictureStatus ReleaseGdPictureImage(int imageId)
        => _status = Images.Remove(imageId) ? GdPictureStatus.OK : GdPictureStatus.InvalidParameter;

    private (double WidthInches, double HeightInches, bool IsGrayscale) Get(int imageId)
    {
        _status = Images.TryGet(imageId, out var image) ? GdPictureStatus.OK : GdPictureStatus.InvalidParameter;
        return image;
    }

    public void Dispose()
    {
    }
}

public static class GdPictureDocumentUtilities
{
    public static GdPictureStatus DisposeImage(int imageId) => Images.Remove(imageId) ? GdPictureStatus.OK : GdPictureStatus.InvalidParameter;
}

/// <summary>Conversion to PDF; no served package converts PostScript, so it reports that.</summary>
public sealed class GdPictureDocumentConverter : IDisposable
{
    public GdPictureStatus ConvertToPDF(Stream input, DocumentFormat format, Stream output, PdfConformance conformance)
        => GdPictureStatus.UnsupportedFeature;

    public void Dispose()
    {
    }
}
