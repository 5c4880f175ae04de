/*
 * Converts pointer and keyboard input into selection geometry on the virtual screen. Apply takes
 * the drag anchor and the current point. Shift forces a square, Control locks an aspect ratio
 * taken from the caller's previous result or from the current drag, and Alt mirrors the drag so
 * the anchor becomes the centre. The locked ratio is returned so the caller can pass it back on
 * the next move. Separate helpers nudge the cursor, move a region and place a fixed-size region,
 * each clamped inside the virtual-screen bounds.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Dallario.Models;

namespace Dallario;

internal sealed record OverlaySelectionComputation(Point StartScreenPoint, Point EndScreenPoint, double? LockedAspectRatio);

internal sealed class OverlaySelectionPrecisionService
{
    public OverlaySelectionComputation Apply(Point anchorScreenPoint, Point currentScreenPoint, ModifierKeys modifiers, double? existingAspectRatio)
    {
        double rawDeltaX = currentScreenPoint.X - anchorScreenPoint.X;
        double rawDeltaY = currentScreenPoint.Y - anchorScreenPoint.Y;
        double? lockedAspectRatio = ResolveAspectRatio(modifiers, rawDeltaX, rawDeltaY, existingAspectRatio);
        var adjustedDelta = AdjustDelta(rawDeltaX, rawDeltaY, modifiers, lockedAspectRatio);
        // With Alt the adjusted delta is applied in both directions: anchor (100, 100) and delta
        // (30, 20) give corners (70, 80) and (130, 120).
        return modifiers.HasFlag(ModifierKeys.Alt)
            ? new OverlaySelectionComputation(
                new Point(anchorScreenPoint.X - adjustedDelta.X, anchorScreenPoint.Y - adjustedDelta.Y),
                new Point(anchorScreenPoint.X + adjustedDelta.X, anchorScreenPoint.Y + adjustedDelta.Y),
                lockedAspectRatio)
            : new OverlaySelectionComputation(
                anchorScreenPoint,
                new Point(anchorScreenPoint.X + adjustedDelta.X, anchorScreenPoint.Y + adjustedDelta.Y),
                lockedAspectRatio);
    }

    public bool IsNudgeKey(Key key) => key is Key.Left or Key.Right or Key.Up or Key.Down;

    /// <summary>
    /// Shift moves 10 pixels, otherwise 1.
    /// </summary>
    public int GetNudgeStep(ModifierKeys modifiers) => modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;

    public Point NudgeCursor(Point currentScreenPoint, Key key, Int32Rect virtualScreenBounds, int step = 1)
    {
        Vector delta = key switch
        {
            Key.Left => new Vector(-step, 0),
            Key.Right => new Vector(step, 0),
            Key.Up => new Vector(0, -step),
            Key.Down => new Vector(0, step),
            _ => default
        };
        // The limits are the last pixel inside the bounds; keys not listed give a zero delta but
        // still clamp the point.
        int maxX = virtualScreenBounds.X + Math.Max(0, virtualScreenBounds.Width - 1);
        int maxY = virtualScreenBounds.Y + Math.Max(0, virtualScreenBounds.Height - 1);
        return new Point(Math.Clamp(currentScreenPoint.X + delta.X, virtualScreenBounds.X, maxX), Math.Clamp(currentScreenPoint.Y + delta.Y, virtualScreenBounds.Y, maxY));
    }

    public Int32Rect TranslateRegion(Int32Rect region, Vector delta, Int32Rect virtualScreenBounds)
    {
        // The size is kept and only the origin is clamped; a region wider than the bounds is
        // pinned to the left edge.
        int maxX = virtualScreenBounds.X + Math.Max(0, virtualScreenBounds.Width - region.Width);
        int maxY = virtualScreenBounds.Y + Math.Max(0, virtualScreenBounds.Height - region.Height);
        int left = Math.Clamp((int)Math.Round(region.X + delta.X), virtualScreenBounds.X, maxX);
        int top = Math.Clamp((int)Math.Round(region.Y + delta.Y), virtualScreenBounds.Y, maxY);
        return new Int32Rect(left, top, region.Width, region.Height);
    }

    public Int32Rect CreateFixedRegion(Point currentScreenPoint, PixelSize size, Int32Rect virtualScreenBounds)
    {
        if (!size.IsValid) throw new ArgumentOutOfRangeException(nameof(size), "Fixed region size must be positive.");
        int width = Math.Min(size.Width, virtualScreenBounds.Width), height = Math.Min(size.Height, virtualScreenBounds.Height);
        int maxLeft = virtualScreenBounds.X + Math.Max(0, virtualScreenBounds.Width - width), maxTop = virtualScreenBounds.Y + Math.Max(0, virtualScreenBounds.Height - height);
        // The size is first capped at the bounds, then centred on the cursor: cursor x 100 and
        // width 300 give left -50, which is then clamped to virtualScreenBounds.X.
        int left = (int)Math.Round(currentScreenPoint.X - (width / 2d)), top = (int)Math.Round(currentScreenPoint.Y - (height / 2d));
        return new Int32Rect(Math.Clamp(left, virtualScreenBounds.X, maxLeft), Math.Clamp(top, virtualScreenBounds.Y, maxTop), width, height);
    }

    private static double? ResolveAspectRatio(ModifierKeys modifiers, double rawDeltaX, double rawDeltaY, double? existingAspectRatio)
    {
        // Shift overrides Control with a 1:1 ratio. Under Control an earlier positive ratio is
        // kept, otherwise the current drag sets it, so 30 by 10 gives 3; a zero axis gives no lock
        // yet.
        if (modifiers.HasFlag(ModifierKeys.Shift)) return 1;
        if (!modifiers.HasFlag(ModifierKeys.Control)) return null;
        if (existingAspectRatio is > 0) return existingAspectRatio;
        double absoluteDeltaX = Math.Abs(rawDeltaX), absoluteDeltaY = Math.Abs(rawDeltaY);
        return !(absoluteDeltaX > 0) || !(absoluteDeltaY > 0) ? null : absoluteDeltaX / absoluteDeltaY;
    }

    private static Vector AdjustDelta(double rawDeltaX, double rawDeltaY, ModifierKeys modifiers, double? aspectRatio)
    {
        // A zero component takes the other's sign so squares and ratios still grow in a direction;
        // when both are zero each direction is +1.
        double directionX = ResolveDirection(rawDeltaX, rawDeltaY);
        double directionY = ResolveDirection(rawDeltaY, rawDeltaX);
        double absoluteDeltaX = Math.Abs(rawDeltaX);
        double absoluteDeltaY = Math.Abs(rawDeltaY);

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            // The longer side wins: (30, -10) becomes (30, -30).
            double length = Math.Max(absoluteDeltaX, absoluteDeltaY);
            return new Vector(directionX * length, directionY * length);
        }

        if (aspectRatio is not > 0) return new Vector(rawDeltaX, rawDeltaY);
        if (absoluteDeltaX == 0 && absoluteDeltaY == 0) return default;
        // The smaller side is grown to match the ratio: with ratio 2, (30, -10) becomes (30, -15)
        // and (10, -10) becomes (20, -10).
        if (absoluteDeltaY == 0) absoluteDeltaY = absoluteDeltaX / aspectRatio.Value;
        else if (absoluteDeltaX == 0) absoluteDeltaX = absoluteDeltaY * aspectRatio.Value;
        else if (absoluteDeltaX / absoluteDeltaY > aspectRatio.Value) absoluteDeltaY = absoluteDeltaX / aspectRatio.Value;
        else absoluteDeltaX = absoluteDeltaY * aspectRatio.Value;
        return new Vector(directionX * absoluteDeltaX, directionY * absoluteDeltaY);
    }

    private static double ResolveDirection(double primaryDelta, double fallbackDelta)
    {
        if (primaryDelta > 0) return 1;
        if (primaryDelta < 0) return -1;
        return fallbackDelta < 0 ? -1 : 1;
    }
}
