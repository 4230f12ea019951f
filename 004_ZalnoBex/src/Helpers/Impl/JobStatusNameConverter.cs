/*
 * Turns a print-queue status into the text the window shows; the conversion runs one way only.
 */
using System.Globalization;

namespace ZalnoBex.Helpers.Impl;

/// <summary>Shows a <see cref="PrintQueueItemStatus"/> in words in the print-queue window.</summary>
public sealed class JobStatusNameConverter : IValueConverter
{
    /// <summary>
    /// Null or any value that is not a status becomes an empty string, so the cell stays blank.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        PrintQueueItemStatus.Queued => "Waiting",
        PrintQueueItemStatus.Retrying => "Waiting to retry",
        PrintQueueItemStatus.Printing => "Printing",
        PrintQueueItemStatus.Success => "Printed",
        PrintQueueItemStatus.Failed => "Failed",
        _ => string.Empty
    };

    /// <summary>
    /// Throws, so a two-way binding through this converter fails.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
