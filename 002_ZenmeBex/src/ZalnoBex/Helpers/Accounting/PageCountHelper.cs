using ZenmeBex.Helper.Accounting;

namespace ZalnoBex.Helpers.Accounting;

/// <summary>
/// Not thread safe, do not share an instance between different printer jobs
/// </summary>
public sealed partial class PageCountHelper
{
    private readonly bool _isDuplex;
    /// <summary>
    /// Holds the size of the previous duplex page while it waits for a back side. Null means the
    /// next page starts a new sheet.
    /// </summary>
    private bool? _wasLastPageLarge;

    private PageCountData _normalPageData;
    private PageCountData _largePageData;

    public PageCountHelper(bool isDuplex)
    {
        _isDuplex = isDuplex;
    }

    private bool ShouldAddSheet(bool isLargePage)
    {
        // Simplex mode => every page takes its own sheet
        if (!_isDuplex)
        {
            return true;
        }

        // Duplex mode => we need to look at 2 pages since every 2 pages fit on a sheet
        if (_wasLastPageLarge == isLargePage)
        {
            _wasLastPageLarge = null;
            return false;
        }

        _wasLastPageLarge = isLargePage;
        return true;
    }

    public DocumentAnalysisResult ToResult(int copies) => new()
    {
        NormalSheetCount = copies * _normalPageData.SheetCount,
        NormalColorCount = copies * _normalPageData.ColorCount,
        NormalGrayscaleCount = copies * _normalPageData.GrayscaleCount,

        LargeSheetCount = copies * _largePageData.SheetCount,
        LargeColorCount = copies * _largePageData.ColorCount,
        LargeGrayscaleCount = copies * _largePageData.GrayscaleCount,
    };

    private struct PageCountData
    {
        public int SheetCount;
        public int ColorCount;
        public int GrayscaleCount;
    }
}
