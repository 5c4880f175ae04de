/*
 * Multi-binding converter that renders a redaction preview region for a bitmap and a redaction
 * annotation through the redaction effect service. If either input is missing, or the service
 * returns null, the binding keeps its current value through Binding.DoNothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

public sealed class RedactionPreviewConverter : IMultiValueConverter
{
    /// <summary>
    /// One service instance per converter, reused for every conversion.
    /// </summary>
    private readonly RedactionEffectService _redactionEffectService = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2 || values[0] is not BitmapSource source || values[1] is not RedactionAnnotation annotation)
        {
            return Binding.DoNothing;
        }

        return _redactionEffectService.CreatePreviewRegion(source, annotation) ?? Binding.DoNothing;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
