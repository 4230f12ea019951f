/*
 * Turns GdPicture status codes into exceptions: Assert throws GdPictureException for any status
 * other than OK. The AssertStatus overloads read the last status of a PDF or imaging object
 * through GetStat, so each must come right after the call it checks.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using GdPicture14;

namespace ZalnoBex.Helpers.Accounting;

public static class GdPictureExtensions
{
    /// <summary>
    /// StackTraceHidden leaves this helper out of the exception's stack trace, so the trace ends at
    /// the calling code.
    /// </summary>
    [StackTraceHidden]
    public static void Assert(this GdPictureStatus status, string errorMessage)
    {
        if (status != GdPictureStatus.OK)
        {
            throw new GdPictureException(status, errorMessage);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void AssertStatus(this GdPicturePDF pdf, string errorMessage) => pdf.GetStat().Assert(errorMessage);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void AssertStatus(this GdPictureImaging gdImaging, string errorMessage) => gdImaging.GetStat().Assert(errorMessage);
}
