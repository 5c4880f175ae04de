namespace Dallario.Models;

/// <summary>
/// Represents one persisted guide-step authoring override tied to a capture index.
/// </summary>
/// <param name="CaptureIndex">The capture index that owns the authored override.</param>
/// <param name="Title">The saved step title, when present.</param>
/// <param name="Notes">The saved step note, when present.</param>
public readonly record struct GuideDraftStateEntry(
    int CaptureIndex,
    string Title,
    string Notes);
