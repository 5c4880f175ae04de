/*
 * Immutable badge that pairs display text with a tone value.
 */
namespace Dallario.Models;

public sealed record EditorSessionContextBadge(
    string Text,
    EditorSessionBadgeTone Tone);
