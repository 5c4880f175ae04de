/*
 * Result of checking whether GIF export can run, with an optional message and next step.
 */
using System.Runtime.CompilerServices;

namespace Dallario.Models;

public sealed record MotionGifExportDecision(
    bool IsAvailable,
    string Description,
    string? AvailabilityMessage = null,
    string? NextStep = null)
{
    public static MotionGifExportDecision Available { get; } = new(true, string.Empty);
}
