/*
 * Immutable presentation data: window title, title, detail text and a read-only list of badges.
 */
namespace Dallario.Models;

public sealed record EditorSessionContextPresentation(
    string WindowTitle,
    string Title,
    string Detail,
    IReadOnlyList<EditorSessionContextBadge> Badges);
