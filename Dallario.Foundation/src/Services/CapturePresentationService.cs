/*
 * Builds short user-facing text for captures: a mode label, and a one-line summary that joins the
 * label with the capture's width and height.
 */
using System;
using Dallario.Models;

namespace Dallario.Services;

public sealed class CapturePresentationService
{
    public string FormatSummary(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // For example, Region with bounds of 800 by 600 gives "Region: 800 x 600 Pixel."
        return $"{FormatMode(snapshot.Mode)}: {snapshot.Bounds.Width} x {snapshot.Bounds.Height} Pixel.";
    }

    public string FormatMode(CaptureMode mode)
    {
        // Unlisted values fall back to "Capture" instead of throwing.
        return mode switch
        {
            CaptureMode.ImportedStill => "Imported image",
            CaptureMode.Region => "Region",
            CaptureMode.Fullscreen => "Fullscreen",
            CaptureMode.ActiveWindow => "Active window",
            CaptureMode.Scrolling => "Scrolling",
            CaptureMode.Motion => "Motion",
            _ => "Capture",
        };
    }
}
