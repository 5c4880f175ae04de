using System.Windows;

namespace Dallario;

/// <summary>
/// Decides between a dragged rectangle and the smart target under the cursor when a selection is
/// released.
/// </summary>
internal sealed class SmartTargetSelectionService
{
    /// <summary>
    /// Below 3 pixels on either axis the release is a click, not a drag.
    /// </summary>
    private const int DragThreshold = 3;

    /// <summary>
    /// A real drag always wins. A click takes the hovered target's bounds; a click with no usable
    /// target resolves to nothing, so the overlay stays open.
    /// </summary>
    public Int32Rect? ResolveSelection(Int32Rect dragRegion, Int32Rect? hoveredTargetBounds)
    {
        if (dragRegion.Width >= DragThreshold && dragRegion.Height >= DragThreshold)
        {
            return dragRegion;
        }

        return hoveredTargetBounds is { Width: > 0, Height: > 0 } bounds ? bounds : null;
    }
}
