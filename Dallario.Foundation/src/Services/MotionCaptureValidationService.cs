/*
 * Checks a capture region's pixel count against the profile's MaxRegionPixels and builds the
 * message shown when the region is too large.
 */
using System;
using System.Globalization;
using Dallario.Models;

namespace Dallario.Services;

public sealed class MotionCaptureValidationService
{
    public bool ExceedsRegionBudget(System.Windows.Int32Rect region, MotionCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The product is taken as long so that large regions cannot overflow int. A region of 1600
        // x 1200 is 1,920,000 pixels, which exceeds Balanced's 1,800,000.
        return (long)region.Width * region.Height > profile.MaxRegionPixels;
    }

    public string CreateOversizedRegionMessage(System.Windows.Int32Rect region, MotionCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A negative product is shown as 0, and the invariant culture makes N0 print comma group
        // separators.
        var pixelCount = Math.Max(0L, (long)region.Width * region.Height);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{profile.Label} motion capture is limited to {profile.MaxRegionPixels:N0} pixels, but the selected region is {pixelCount:N0} pixels. Select a smaller region or choose a lower-cost preset.");
    }
}
