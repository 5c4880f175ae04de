/*
 * Immutable description of one display offered for capture. The constructor validates its inputs,
 * so every label can rely on a positive ordinal, a non-blank device name and a rectangle of
 * positive size. The label properties are recomputed on each read from the four stored values, and
 * several build on one another: PickerLabel combines DisplayLabel and ResolutionDetailLabel.
 * Numbers are formatted with the invariant culture, so the labels do not change with the user's
 * locale.
 */
using System.Globalization;
using System.Windows;

namespace Dallario.Models;

public sealed class CaptureDisplayOption
{
    public CaptureDisplayOption(
        int ordinal,
        string deviceName,
        Int32Rect bounds,
        bool isPrimary)
    {
        // Ordinal is shown to users as a one-based number, so zero and negative values are
        // rejected.
        if (ordinal <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ordinal), "Display ordinal must be greater than zero.");
        }

        if (string.IsNullOrWhiteSpace(deviceName))
        {
            throw new ArgumentException("A device name is required.", nameof(deviceName));
        }

        // Only the size is checked; X and Y may be negative or zero, and PositionLabel prints them
        // as they are.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bounds), "Display bounds must be greater than zero.");
        }

        Ordinal = ordinal;
        DeviceName = deviceName;
        Bounds = bounds;
        IsPrimary = isPrimary;
    }

    public int Ordinal { get; }

    public string DeviceName { get; }

    public Int32Rect Bounds { get; }

    public bool IsPrimary { get; }

    public string DisplayLabel => string.Create(
        CultureInfo.InvariantCulture,
        $"Display {Ordinal}");

    public string NumberBadgeLabel => Ordinal.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Removes the four-character \\.\ prefix when present, so "\\.\DISPLAY1" becomes "DISPLAY1";
    /// any other name passes through unchanged.
    /// </summary>
    public string DeviceLabel => DeviceName.StartsWith(@"\\.\", StringComparison.Ordinal)
        ? DeviceName[4..]
        : DeviceName;

    public string ResolutionLabel => string.Create(
        CultureInfo.InvariantCulture,
        $"{Bounds.Width} x {Bounds.Height}");

    /// <summary>
    /// A square display, with equal width and height, counts as landscape.
    /// </summary>
    public string OrientationLabel => Bounds.Width >= Bounds.Height
        ? "Landscape"
        : "Portrait";

    public string ResolutionDetailLabel => string.Create(
        CultureInfo.InvariantCulture,
        $"{ResolutionLabel} · {OrientationLabel}");

    public string PositionLabel => string.Create(
        CultureInfo.InvariantCulture,
        $"{Bounds.X}, {Bounds.Y}");

    public string BoundsLabel => string.Create(
        CultureInfo.InvariantCulture,
        $"Position {PositionLabel}");

    /// <summary>
    /// Example: a primary 1920 by 1080 display with ordinal 1 gives "Display 1 · Primary · 1920 x
    /// 1080 · Landscape".
    /// </summary>
    public string PickerLabel => IsPrimary
        ? string.Create(
            CultureInfo.InvariantCulture,
            $"{DisplayLabel} · Primary · {ResolutionDetailLabel}")
        : string.Create(
            CultureInfo.InvariantCulture,
            $"{DisplayLabel} · {ResolutionDetailLabel}");

    public string DetailLabel => string.Create(
        CultureInfo.InvariantCulture,
        $"{DisplayLabel} · {DeviceLabel} · {BoundsLabel}");
}
