/*
 * Record describing one display: ordinal, names, bounds, primary flag, resolution and orientation
 * labels.
 */
namespace Dallario.Models;

using System.Windows;

public sealed record CaptureDisplayContext(
    int Ordinal,
    string DisplayLabel,
    string DeviceName,
    Int32Rect Bounds,
    bool IsPrimary,
    string ResolutionLabel,
    string OrientationLabel);
