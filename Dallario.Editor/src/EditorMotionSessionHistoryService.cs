/*
 * Keeps an in-memory history of motion review states, with at most one entry per session, keyed by
 * the session descriptor's manifest path compared case-insensitively. Track replaces a matching
 * entry in place, which keeps its position, or appends a new one. TryGet and Remove use the same
 * key, so Remove drops whichever entry shares the path, even if it is a different instance. The
 * records format their summaries with the invariant culture.
 */
using System.Globalization;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario;

internal sealed record EditorMotionSessionHistoryEntry(EditorMotionSessionReviewState State)
{
    public MotionCaptureSession Session => State.Session;

    public DateTimeOffset StartedAt => State.Session.StartedAt;

    /// <summary>
    /// The "O" format gives a round-trip timestamp that includes the offset.
    /// </summary>
    public override string ToString() =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"Motion review {Session.ProfileLabel} · {Session.FrameCount} frames · {StartedAt:O}");
}

internal sealed record EditorMotionSessionReviewState(
    MotionCaptureSession Session,
    MotionTrimRange TrimRange,
    int ActiveFrameIndex,
    IReadOnlyList<MotionFrameMarkup> FrameMarkup,
    BitmapSource? PreviewImage)
{
    public override string ToString()
    {
        // Negative frame counts are treated as zero, which shows "0/0". The position is one-based
        // and clamped: index 9 with 5 frames shows "5/5", and index -3 shows "1/5".
        var frameCount = Math.Max(0, Session.FrameCount);
        var positionText = frameCount <= 0
            ? "0/0"
            : $"{Math.Clamp(ActiveFrameIndex + 1, 1, frameCount)}/{frameCount}";

        // Trim indices are shown one-based and are not clamped, so a range 0..119 reads "1-120".
        return string.Create(
            CultureInfo.InvariantCulture,
            $"Motion review {Session.ProfileLabel} · frame {positionText} · trim {TrimRange.StartFrameIndex + 1}-{TrimRange.EndFrameIndex + 1} · {FrameMarkup.Count} markup frame(s)");
    }
}

internal sealed class EditorMotionSessionHistoryService
{
    private readonly List<EditorMotionSessionHistoryEntry> _entries = [];

    /// <summary>
    /// This returns the live list, not a copy, so later Track, Remove or Clear calls change what
    /// holders of this value see.
    /// </summary>
    public IReadOnlyList<EditorMotionSessionHistoryEntry> Entries => _entries;

    public void Track(EditorMotionSessionReviewState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var entry = new EditorMotionSessionHistoryEntry(state);
        var existingIndex = FindEntryIndex(state.Session.Descriptor.ManifestPath);
        if (existingIndex >= 0)
        {
            _entries[existingIndex] = entry;
            return;
        }

        _entries.Add(entry);
    }

    public bool TryGet(MotionCaptureSession session, out EditorMotionSessionHistoryEntry? entry)
    {
        ArgumentNullException.ThrowIfNull(session);

        var existingIndex = FindEntryIndex(session.Descriptor.ManifestPath);
        if (existingIndex >= 0)
        {
            entry = _entries[existingIndex];
            return true;
        }

        entry = null;
        return false;
    }

    public bool Remove(EditorMotionSessionHistoryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        var existingIndex = FindEntryIndex(entry.Session.Descriptor.ManifestPath);
        if (existingIndex < 0)
        {
            return false;
        }

        _entries.RemoveAt(existingIndex);
        return true;
    }

    public void Clear()
    {
        _entries.Clear();
    }

    /// <summary>
    /// With OrdinalIgnoreCase, "C:\A\m.json" and "c:\a\M.JSON" count as the same session. FindIndex
    /// returns the first match, or -1 when there is none.
    /// </summary>
    private int FindEntryIndex(string manifestPath) =>
        _entries.FindIndex(entry =>
            string.Equals(entry.Session.Descriptor.ManifestPath, manifestPath, StringComparison.OrdinalIgnoreCase));
}
