/*
 * Builds the editor's capture history strip by merging still captures and motion reviews into one
 * list sorted by timestamp. Each entry gets a "Current" or "Latest" badge, a formatted detail line
 * and fixed action tooltips, and the state also carries a count summary. Create is the entry point
 * and calls ShouldIncludeDate and CreateSummary as helpers. In both return paths the state's five
 * boolean flags are false and its final string is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class EditorCaptureHistoryStripService
{
    /// <summary>
    /// Used only to turn a still capture's Mode into its display label.
    /// </summary>
    private readonly CapturePresentationService _capturePresentationService;

    public EditorCaptureHistoryStripService(CapturePresentationService capturePresentationService)
    {
        _capturePresentationService = capturePresentationService
            ?? throw new ArgumentNullException(nameof(capturePresentationService));
    }

    /// <summary>
    /// Throws on null lists. When currentCapture or latestCapture is omitted, the last still in
    /// list order is used in its place.
    /// </summary>
    public EditorCaptureHistoryStripState Create(
        IReadOnlyList<CaptureSnapshot> captureHistory,
        IReadOnlyList<EditorMotionSessionHistoryEntry> motionHistory,
        CaptureSnapshot? currentCapture = null,
        CaptureSnapshot? latestCapture = null,
        MotionCaptureSession? activeMotionSession = null)
    {
        ArgumentNullException.ThrowIfNull(captureHistory);
        ArgumentNullException.ThrowIfNull(motionHistory);

        // With nothing to show, the strip has no items and an empty summary, and CreateSummary is
        // never called with (0, 0).
        if (captureHistory.Count == 0 && motionHistory.Count == 0)
        {
            return new EditorCaptureHistoryStripState(
                Array.Empty<EditorCaptureHistoryStripItem>(),
                string.Empty,
                false,
                false,
                false,
                false,
                false,
                string.Empty);
        }

        var includeDate = ShouldIncludeDate(captureHistory, motionHistory);
        // The fallback takes the last still by list position, not by CapturedAt.
        var latestStillCapture = latestCapture ?? captureHistory.LastOrDefault();
        // Motion entries are sorted by StartedAt before taking the last one. Because OrderBy is
        // stable, a tie on StartedAt goes to the entry that is later in the list.
        var latestMotionReview = motionHistory
            .OrderBy(entry => entry.StartedAt)
            .LastOrDefault();
        // The newest timestamp across both kinds, with MinValue standing in for a kind that has no
        // entries. Only the kind that holds this time can show "Latest". For example, a still at
        // 10:00 and a motion review at 10:05 give 10:05, so the still gets no "Latest" badge.
        var sharedLatestAt = new[]
        {
            latestStillCapture?.CapturedAt ?? DateTimeOffset.MinValue,
            latestMotionReview?.StartedAt ?? DateTimeOffset.MinValue
        }.Max();
        var orderedItems = new List<(DateTimeOffset Timestamp, int Order, EditorCaptureHistoryStripItem Item)>(
            captureHistory.Count + motionHistory.Count);
        // Stills take order numbers before motion entries. On equal timestamps, stills therefore
        // sort first, and each kind keeps its list order.
        var order = 0;

        for (var index = 0; index < captureHistory.Count; index++)
        {
            var captureEntry = captureHistory[index];
            // Matching is by reference, so a currentCapture that is not an instance in the list
            // marks no still as current.
            var isCurrent = ReferenceEquals(captureEntry, currentCapture ?? captureHistory[^1]);
            // "Current" takes priority: an item that is current never also gets "Latest".
            var isLatest = !isCurrent
                && ReferenceEquals(captureEntry, latestStillCapture)
                && captureEntry.CapturedAt >= sharedLatestAt;
            var recencyLabel = isCurrent
                ? "Current"
                : (isLatest
                    ? "Latest"
                    : string.Empty);
            orderedItems.Add((
                captureEntry.CapturedAt,
                order++,
                new EditorCaptureHistoryStripItem(
                    EditorCaptureHistoryStripItemKind.Still,
                    captureEntry,
                    null,
                    captureEntry.PreviewImage,
                    _capturePresentationService.FormatMode(captureEntry.Mode),
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"{captureEntry.Bounds.Width} x {captureEntry.Bounds.Height} · {EditorCaptureTimestampPresentation.Format(captureEntry.CapturedAt, includeDate)}"),
                    isCurrent,
                    !string.IsNullOrWhiteSpace(recencyLabel),
                    recencyLabel,
                    "Make this still capture current",
                    "Remove this still capture from the current editor session",
                    false,
                    false,
                    string.Empty)));
        }

        for (var index = 0; index < motionHistory.Count; index++)
        {
            var motionEntry = motionHistory[index];
            var session = motionEntry.Session;
            // Motion sessions match by manifest path, ignoring case. Every entry that shares the
            // active session's path is marked current.
            var isCurrent = activeMotionSession is not null
                && string.Equals(
                    activeMotionSession.Descriptor.ManifestPath,
                    session.Descriptor.ManifestPath,
                    StringComparison.OrdinalIgnoreCase);
            // Like stills, a motion entry is "Latest" only if it shares the newest review's path
            // and is not older than the newest entry of either kind.
            var isLatest = !isCurrent
                && latestMotionReview is not null
                && string.Equals(
                    latestMotionReview.Session.Descriptor.ManifestPath,
                    session.Descriptor.ManifestPath,
                    StringComparison.OrdinalIgnoreCase)
                && motionEntry.StartedAt >= sharedLatestAt;
            var recencyLabel = isCurrent
                ? "Current"
                : (isLatest
                    ? "Latest"
                    : string.Empty);
            orderedItems.Add((
                motionEntry.StartedAt,
                order++,
                new EditorCaptureHistoryStripItem(
                    EditorCaptureHistoryStripItemKind.Motion,
                    null,
                    motionEntry,
                    motionEntry.State.PreviewImage,
                    "Motion review",
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"{session.Bounds.Width} x {session.Bounds.Height} · {session.FrameCount}f · {EditorCaptureTimestampPresentation.Format(session.StartedAt, includeDate)}"),
                    isCurrent,
                    !string.IsNullOrWhiteSpace(recencyLabel),
                    recencyLabel,
                    "Make this motion review current",
                    "Remove this motion review from the current editor session",
                    false,
                    false,
                    string.Empty)));
        }

        // Sorts the merged stills and motion reviews into one timeline, using the insertion order
        // to break timestamp ties.
        var items = orderedItems
            .OrderBy(item => item.Timestamp)
            .ThenBy(item => item.Order)
            .Select(item => item.Item)
            .ToArray();
        // The summary uses the raw list counts, including entries that got no badge.
        var summary = CreateSummary(captureHistory.Count, motionHistory.Count);

        return new EditorCaptureHistoryStripState(
            items,
            summary,
            false,
            false,
            false,
            false,
            false,
            string.Empty);
    }

    /// <summary>
    /// Returns true when the entries fall on more than one local calendar date, so timestamps then
    /// include the date. Take(2) stops as soon as a second distinct date is found.
    /// </summary>
    private static bool ShouldIncludeDate(
        IReadOnlyList<CaptureSnapshot> captureHistory,
        IReadOnlyList<EditorMotionSessionHistoryEntry> motionHistory)
    {
        return captureHistory
            .Select(snapshot => snapshot.CapturedAt.ToLocalTime().Date)
            .Concat(motionHistory.Select(entry => entry.StartedAt.ToLocalTime().Date))
            .Distinct()
            .Take(2)
            .ToArray()
            .Length > 1;
    }

    /// <summary>
    /// The switch arms are checked from top to bottom, so the exact (1, 1) and (1, 0) cases win
    /// over the wildcard arms after them. For example, (3, 1) skips the zero and (1, 1) arms and
    /// yields "3 still captures and 1 motion review stay visible in this editor session."
    /// </summary>
    private static string CreateSummary(int stillCaptureCount, int motionSessionCount)
    {
        return (stillCaptureCount, motionSessionCount) switch
        {
            (0, 1) => "1 motion review stays visible until you remove it.",
            (0, _) => string.Create(
                CultureInfo.InvariantCulture,
                $"{motionSessionCount} motion reviews stay visible until you remove them."),
            (1, 0) => "1 still capture stays visible until you save or discard it.",
            (_, 0) => string.Create(
                CultureInfo.InvariantCulture,
                $"{stillCaptureCount} still captures stay visible until you save or discard them."),
            (1, 1) => "1 still capture and 1 motion review stay visible in this editor session.",
            (_, 1) => string.Create(
                CultureInfo.InvariantCulture,
                $"{stillCaptureCount} still captures and 1 motion review stay visible in this editor session."),
            (1, _) => string.Create(
                CultureInfo.InvariantCulture,
                $"1 still capture and {motionSessionCount} motion reviews stay visible in this editor session."),
            _ => string.Create(
                CultureInfo.InvariantCulture,
                $"{stillCaptureCount} still captures and {motionSessionCount} motion reviews stay visible in this editor session.")
        };
    }
}
