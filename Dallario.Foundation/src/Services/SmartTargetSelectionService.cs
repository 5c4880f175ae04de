using System.Windows;

namespace Dallario.Services;

/// <summary>
/// Resolves snip selection rect from manual drag geometry vs smart-target hover (no I/O).
/// </summary>
public sealed class SmartTargetSelectionService
{
    private const int HoverActivationThreshold = 3;
    private const int MinimumManualDimension = 2;

    public Int32Rect? ResolveSelection(Int32Rect dragRegion, Int32Rect? hoveredRegion)
    {
        // A drag smaller than 3 pixels both ways counts as a click, which picks the hovered target
        // when there is one.
        if (dragRegion.Width < HoverActivationThreshold && dragRegion.Height < HoverActivationThreshold && hoveredRegion.HasValue)
        {
            return hoveredRegion;
        }

        // Without a hover, a drag under 2 pixels on either side gives no selection. This means a 2
        // by 2 drag with no hover is still accepted.
        if (dragRegion.Width < MinimumManualDimension || dragRegion.Height < MinimumManualDimension)
        {
            return null;
        }

        return dragRegion;
    }
}
