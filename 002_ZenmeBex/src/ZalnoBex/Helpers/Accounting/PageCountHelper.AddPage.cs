namespace ZalnoBex.Helpers.Accounting;

public sealed partial class PageCountHelper
{
    /// <summary>
    /// Counts one page: a new sheet unless it is the back of the previous duplex page of the same
    /// size, and a colour or grayscale page.
    /// </summary>
    public void AddPage(bool isLargePage, bool isGrayscale)
    {
        ref var data = ref isLargePage ? ref _largePageData : ref _normalPageData;
        if (ShouldAddSheet(isLargePage))
        {
            data.SheetCount++;
        }

        if (isGrayscale)
        {
            data.GrayscaleCount++;
        }
        else
        {
            data.ColorCount++;
        }
    }
}
