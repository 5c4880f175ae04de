/*
 * Computes an annotation's opacity, where 0 hides it and 1 shows it. An annotation is hidden while
 * it is the one being dragged, passed as an optional fourth value, or when the selection flag is
 * true and it appears in the selected collection. Missing inputs or any other case leave it
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Dallario.Models;

namespace Dallario;

public sealed class SelectedAnnotationOpacityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 3)
        {
            return 1d;
        }

        var annotation = values[0] as AnnotationElement;
        var selectedSet = values[1] as IReadOnlySet<AnnotationElement>;
        var selectedList = values[1] as IEnumerable<AnnotationElement>;
        var isSelected = values[2] is bool selected && selected;
        var draggingAnnotation = values.Length >= 4 ? values[3] as AnnotationElement : null;

        if (annotation is null)
        {
            return 1d;
        }

        // The drag check comes before the selection flag, so a dragged annotation is hidden even
        // when nothing is selected.
        if (draggingAnnotation is not null && ReferenceEquals(draggingAnnotation, annotation))
        {
            return 0d;
        }

        if (!isSelected)
        {
            return 1d;
        }

        // Any collection implementing IReadOnlySet is checked with its own Contains and its
        // equality rules. Any other sequence is scanned by reference identity.
        if (selectedSet is not null)
        {
            return selectedSet.Contains(annotation) ? 0d : 1d;
        }

        if (selectedList is not null)
        {
            foreach (var entry in selectedList)
            {
                if (ReferenceEquals(entry, annotation))
                {
                    return 0d;
                }
            }
        }

        return 1d;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
