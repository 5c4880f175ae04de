using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dallario;

/// <summary>
/// Converts an outer-frame strip span (pixels) to a <see cref="GridLength"/>.
/// Zero or negative spans map to a zero-pixel length so the column collapses without subpixel gaps; positive
/// spans use pixel-proportional (&quot;*&quot;) sizing so pinned-neighbor layouts hit the canvas edges exactly.
/// </summary>
public sealed class FrameSpanToGridLengthConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Longs above int.MaxValue and unknown types become 0, which collapses the strip; doubles
        // round half away from zero, so 2.5 becomes 3.
        var span = value switch
        {
            int i => i,
            long l when l <= int.MaxValue => (int)l,
            double d => (int)Math.Round(d, MidpointRounding.AwayFromZero),
            _ => 0
        };

        // A zero-pixel length is used because zero star weight still takes part in star
        // distribution.
        return span > 0
            ? new GridLength(span, GridUnitType.Star)
            : new GridLength(0, GridUnitType.Pixel);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
