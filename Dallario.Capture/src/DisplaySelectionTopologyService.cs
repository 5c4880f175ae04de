using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Provides display arrangement geometry for the capture selector.
/// </summary>
internal sealed class DisplaySelectionTopologyService
{
    private const double SurfacePadding = 16;

    /// <summary>
    /// Builds a proportionally scaled desktop arrangement for the available canvas bounds.
    /// </summary>
    /// <param name="displays">The selectable display inventory.</param>
    /// <param name="availableSize">The currently available passive topology canvas size.</param>
    /// <returns>All selectable display items with their relative virtual-desktop rectangles.</returns>
    public IReadOnlyList<DisplayTopologyItemViewModel> BuildLayout(
        IReadOnlyList<CaptureDisplayOption> displays,
        Size availableSize)
    {
        ArgumentNullException.ThrowIfNull(displays);

        if (displays.Count == 0)
        {
            throw new ArgumentException("At least one display option is required.", nameof(displays));
        }

        // The canvas must be wider and taller than both paddings, or the drawable area would be
        // zero or negative and the scale below would collapse or flip sign.
        if (availableSize.Width <= SurfacePadding * 2 || availableSize.Height <= SurfacePadding * 2)
        {
            throw new ArgumentOutOfRangeException(nameof(availableSize), "The topology surface must be larger than its padding.");
        }

        // The arrangement is measured over the union of all display rectangles, so negative
        // origins such as a monitor left of the primary still map to non-negative canvas
        // positions.
        var minimumX = displays.Min(display => display.Bounds.X);
        var minimumY = displays.Min(display => display.Bounds.Y);
        var maximumX = displays.Max(display => display.Bounds.X + display.Bounds.Width);
        var maximumY = displays.Max(display => display.Bounds.Y + display.Bounds.Height);
        var boundsWidth = maximumX - minimumX;
        var boundsHeight = maximumY - minimumY;

        // A zero-sized union would divide by zero when computing the scale.
        if (boundsWidth <= 0 || boundsHeight <= 0)
        {
            throw new InvalidOperationException("Display bounds must produce a positive virtual display area.");
        }

        var canvasWidth = availableSize.Width - (SurfacePadding * 2);
        var canvasHeight = availableSize.Height - (SurfacePadding * 2);
        // One uniform scale for both axes keeps the arrangement's aspect ratio; the tighter axis
        // wins. Example: a 3840x1080 desktop on a 600x300 canvas (after padding) gives
        // min(600/3840, 300/1080) = min(0.156, 0.278) = 0.156.
        var scale = Math.Min(canvasWidth / boundsWidth, canvasHeight / boundsHeight);
        var scaledWidth = boundsWidth * scale;
        var scaledHeight = boundsHeight * scale;
        // Centres the scaled arrangement in the spare space on the looser axis. In the example,
        // scaled height is about 169, so offsetY = 16 + (300 - 169) / 2, about 81.5.
        var offsetX = SurfacePadding + ((canvasWidth - scaledWidth) / 2);
        var offsetY = SurfacePadding + ((canvasHeight - scaledHeight) / 2);

        // Items keep the input order, and each one holds the same option instance it was built
        // from, so later reference comparisons match.
        return displays
            .Select(display => new DisplayTopologyItemViewModel(
                display,
                offsetX + ((display.Bounds.X - minimumX) * scale),
                offsetY + ((display.Bounds.Y - minimumY) * scale),
                display.Bounds.Width * scale,
                display.Bounds.Height * scale))
            .ToArray();
    }
}

/// <summary>
/// Represents the selection state of one passive display topology item.
/// </summary>
internal sealed class DisplayTopologyItemViewModel : INotifyPropertyChanged
{
    private bool _isSelected;

    /// <summary>
    /// Initializes a new instance of the <see cref="DisplayTopologyItemViewModel"/> class.
    /// </summary>
    /// <param name="display">The represented display option.</param>
    /// <param name="left">The rendered left edge inside the topology surface.</param>
    /// <param name="top">The rendered top edge inside the topology surface.</param>
    /// <param name="width">The rendered width inside the topology surface.</param>
    /// <param name="height">The rendered height inside the topology surface.</param>
    public DisplayTopologyItemViewModel(
        CaptureDisplayOption display,
        double left,
        double top,
        double width,
        double height)
    {
        Display = display ?? throw new ArgumentNullException(nameof(display));

        // Zero or negative sizes are rejected, so a display with an empty rectangle stops the
        // whole layout build.
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Display width must be greater than zero.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Display height must be greater than zero.");
        }

        Left = left;
        Top = top;
        Width = width;
        Height = height;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets the represented display option.
    /// </summary>
    public CaptureDisplayOption Display { get; }

    /// <summary>
    /// Gets the rendered left edge inside the topology surface.
    /// </summary>
    public double Left { get; }

    /// <summary>
    /// Gets the rendered top edge inside the topology surface.
    /// </summary>
    public double Top { get; }

    /// <summary>
    /// Gets the rendered width inside the topology surface.
    /// </summary>
    public double Width { get; }

    /// <summary>
    /// Gets the rendered height inside the topology surface.
    /// </summary>
    public double Height { get; }

    /// <summary>
    /// Gets the stable ordinal label inside the topology.
    /// </summary>
    public string TopologyBadgeLabel => Display.Ordinal.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Gets or sets whether the display is currently selected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // No notification is raised when the value is unchanged, so setting every item on each
            // refresh only repaints the items that actually changed.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
