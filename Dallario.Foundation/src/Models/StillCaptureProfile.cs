/*
 * Describes a still-capture preset by id, name, capture mode and delay in seconds.
 */
namespace Dallario.Models;

public sealed record StillCaptureProfile(
    Guid Id,
    string Name,
    CaptureMode Mode,
    int DelaySeconds);
