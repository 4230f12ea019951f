/*
 * Option sets for finishing and watermark placement. The finishing values run from NotSelected
 * through general operations to specific staple positions.
 */
namespace ZenmeBex.Print.Entities
{
    enum FinishingOption
    {
        /// <summary>
        /// Zero is the default of an unset field, so "no choice" stays distinct from None.
        /// </summary>
        NotSelected = 0,
        None,
        Staple,
        Punch,
        Cover,
        Bind,
        SaddleStitch,
        EdgeStitch,
        Fold,
        Trim,
        Bale,
        BookletMaker,
        StapleTopLeft,
        StapleBottomLeft,
        StapleTopRight,
        StapleBottomRight,
        StapleDualLeft,
        StapleDualTop,
        StapleDualRight,
        StapleDualBottom,
        StapleTripleLeft,
        StapleTripleTop,
        StapleTripleRight,
        StapleTripleBottom
    }

    enum WatermarkAlignment
    {
        Left,
        Center,
        Right
    }

    enum WatermarkPosition
    {
        /// <summary>
        /// The nine cells of a three-by-three grid, listed row by row from the top.
        /// </summary>
        TopLeft,
        TopCenter,
        TopRight,
        CenterLeft,
        Center,
        CenterRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
