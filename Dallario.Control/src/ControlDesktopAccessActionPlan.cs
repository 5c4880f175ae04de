namespace Dallario;

/// <summary>
/// Small presentation plan for retrying the current desktop-access action before the
/// async workflow continuation runs.
/// </summary>
internal sealed record ControlDesktopAccessActionPlan(
    ControlDesktopAccessActionKind Kind,
    string? InterimAuthStatusMessage);
