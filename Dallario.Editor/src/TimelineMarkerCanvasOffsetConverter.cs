/*
 * Turns a 0 to 1 fraction into a horizontal offset that keeps a marker inside its canvas. Invalid
 * inputs give 0, and converting back leaves every target unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Dallario;

public sealed class TimelineMarkerCanvasOffsetConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 3 ||
            values[0] is not double fraction ||
            values[1] is not double canvasWidth ||
            values[2] is not double markerWidth)
        {
            return 0d;
        }

        var maxOffset = Math.Max(0d, canvasWidth - markerWidth);
        // Example: a fraction of 1.5 clamps to 1. With a canvas of 200 and a marker of 20, the
        // maximum offset is 180, so the result is 180. A marker wider than its canvas always gets
        // 0.
        return Math.Clamp(fraction, 0d, 1d) * maxOffset;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        return targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
