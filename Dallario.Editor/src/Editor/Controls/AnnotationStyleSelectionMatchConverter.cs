/*
 * Multi-binding converter that reports whether two bound annotation styles are the same style. It
 * needs at least two values, both annotation styles, or it returns false, and converting back is
 * not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Dallario.Models;

namespace Dallario.Editor.Controls;

public sealed class AnnotationStyleSelectionMatchConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 ||
            values[0] is not AnnotationStyle selectedAnnotationStyle ||
            values[1] is not AnnotationStyle candidateStyle)
        {
            return false;
        }

        // Styles match by key alone, ignoring case, so "Arrow" and "arrow" count as the same
        // selection even when the objects differ.
        return string.Equals(selectedAnnotationStyle.Key, candidateStyle.Key, StringComparison.OrdinalIgnoreCase);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
