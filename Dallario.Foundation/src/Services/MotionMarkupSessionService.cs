/*
 * Holds motion markup for one session as a map from frame index to the annotations anchored on
 * that frame. Each annotation is paired with a visible duration snapped to the 1, 2, 3 or 5 second
 * options. An annotation stays on later frames until its duration has elapsed, fading over its
 * final second. BuildVisibleEntryStates computes that opacity, and the render-entry, visibility
 * and scope-summary queries build on it. Edits go through StoreFrameMarkup, which keeps durations
 * across re-saves by matching annotation object identity, while Export and Restore move the whole
 * map in and out.
 */
using Dallario.Models;

namespace Dallario.Services;

public sealed class MotionMarkupSessionService
{
    public const double MinimumVisibleDurationSeconds = 1d;
    public const double DefaultVisibleDurationSeconds = 2d;
    public const double FadeOutDurationSeconds = 1d;

    /// <summary>
    /// Every stored or updated duration is snapped to the nearest of these options.
    /// </summary>
    private static readonly IReadOnlyList<MotionAnnotationDurationOption> DurationOptions =
    [
        new MotionAnnotationDurationOption(1d, "1 second"),
        new MotionAnnotationDurationOption(2d, "2 seconds"),
        new MotionAnnotationDurationOption(3d, "3 seconds"),
        new MotionAnnotationDurationOption(5d, "5 seconds")
    ];

    /// <summary>
    /// Keyed by anchor frame index. StoreFrameMarkup never leaves a key without annotations, but
    /// RestoreFrameMarkup stores whatever it is given.
    /// </summary>
    private readonly Dictionary<int, MotionFrameMarkup> _frameMarkup = new();

    public int AnnotatedFrameCount => _frameMarkup.Count;

    /// <summary>
    /// Counts annotations across all frames, whereas AnnotatedFrameCount counts frames.
    /// </summary>
    public int TotalAnnotationCount => _frameMarkup.Values.Sum(markup => markup.AnnotationCount);

    public bool HasMarkup => _frameMarkup.Count > 0;

    public IReadOnlyList<MotionAnnotationDurationOption> VisibleDurationOptions => DurationOptions;

    public bool HasFrameMarkup(int frameIndex)
    {
        return _frameMarkup.ContainsKey(frameIndex);
    }

    public int GetFrameAnnotationCount(int frameIndex)
    {
        return _frameMarkup.TryGetValue(frameIndex, out var markup) ? markup.AnnotationCount : 0;
    }

    public IReadOnlyList<AnnotationElement> GetFrameAnnotations(int frameIndex)
    {
        return _frameMarkup.TryGetValue(frameIndex, out var markup)
            ? markup.Annotations
            : Array.Empty<AnnotationElement>();
    }

    public IReadOnlyList<MotionAnnotationEntry> GetFrameEntries(int frameIndex)
    {
        return _frameMarkup.TryGetValue(frameIndex, out var markup)
            ? markup.Entries
            : Array.Empty<MotionAnnotationEntry>();
    }

    public IReadOnlyList<int> GetAnnotatedFrameIndices()
    {
        // Returns a sorted array rather than the live key collection.
        return _frameMarkup.Keys.Order().ToArray();
    }

    /// <summary>
    /// Builds new markup and entry objects around the same annotation references, ordered by frame
    /// index. Later edits to the map therefore do not change the returned list.
    /// </summary>
    public IReadOnlyList<MotionFrameMarkup> ExportFrameMarkup()
    {
        return _frameMarkup.Values
            .OrderBy(markup => markup.FrameIndex)
            .Select(markup => new MotionFrameMarkup(
                markup.FrameIndex,
                markup.Entries.Select(entry => new MotionAnnotationEntry(entry.Annotation, entry.VisibleDurationSeconds))))
            .ToArray();
    }

    /// <summary>
    /// Replaces all markup. If two items share a frame index, the one later in the input wins,
    /// because the ordering is stable and later writes overwrite earlier ones.
    /// </summary>
    public void RestoreFrameMarkup(IEnumerable<MotionFrameMarkup> frameMarkup)
    {
        ArgumentNullException.ThrowIfNull(frameMarkup);

        _frameMarkup.Clear();

        foreach (var markup in frameMarkup.OrderBy(markup => markup.FrameIndex))
        {
            _frameMarkup[markup.FrameIndex] = new MotionFrameMarkup(
                markup.FrameIndex,
                markup.Entries.Select(entry => new MotionAnnotationEntry(entry.Annotation, entry.VisibleDurationSeconds)));
        }
    }

    /// <summary>
    /// An empty list deletes the frame's markup. Otherwise the input is materialized once, since
    /// ReconcileEntries indexes into it, and merged with the existing entries so their durations
    /// survive a re-save.
    /// </summary>
    public void StoreFrameMarkup(int frameIndex, IEnumerable<AnnotationElement> annotations)
    {
        if (frameIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameIndex), "Frame index cannot be negative.");
        }

        ArgumentNullException.ThrowIfNull(annotations);

        var materializedAnnotations = annotations.ToArray();
        if (materializedAnnotations.Length == 0)
        {
            _frameMarkup.Remove(frameIndex);
            return;
        }

        var existingEntries = GetFrameEntries(frameIndex);
        _frameMarkup[frameIndex] = new MotionFrameMarkup(
            frameIndex,
            ReconcileEntries(existingEntries, materializedAnnotations));
    }

    /// <summary>
    /// Matches by object identity, not equality. Returns null when either the frame or the
    /// annotation is absent.
    /// </summary>
    public double? GetFrameAnnotationVisibleDurationSeconds(int frameIndex, AnnotationElement annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        return GetFrameEntries(frameIndex)
            .FirstOrDefault(entry => ReferenceEquals(entry.Annotation, annotation))
            ?.VisibleDurationSeconds;
    }

    /// <summary>
    /// Returns false when the frame has no markup, the annotation is not among its entries, or the
    /// snapped duration already equals the current one within 0.001 s. Only on success is the
    /// frame's markup replaced. Asking for 4 s stores 3 s.
    /// </summary>
    public bool TrySetFrameAnnotationVisibleDurationSeconds(int frameIndex, AnnotationElement annotation, double visibleDurationSeconds)
    {
        ArgumentNullException.ThrowIfNull(annotation);

        if (!_frameMarkup.TryGetValue(frameIndex, out var markup))
        {
            return false;
        }

        var normalizedDuration = NormalizeVisibleDurationSeconds(visibleDurationSeconds);
        var wasUpdated = false;
        var updatedEntries = markup.Entries
            .Select(entry =>
            {
                if (!ReferenceEquals(entry.Annotation, annotation))
                {
                    return entry;
                }

                if (Math.Abs(entry.VisibleDurationSeconds - normalizedDuration) < 0.001)
                {
                    return entry;
                }

                wasUpdated = true;
                return new MotionAnnotationEntry(entry.Annotation, normalizedDuration);
            })
            .ToArray();

        if (!wasUpdated)
        {
            return false;
        }

        _frameMarkup[frameIndex] = new MotionFrameMarkup(frameIndex, updatedEntries);
        return true;
    }

    /// <summary>
    /// Splits the frames into runs of framesPerMarker and reports, for each run, how many annotated
    /// frames it contains and its centre as a 0 to 1 position. With 100 frames and a cap of 60,
    /// each run is ceil(100/60) = 2 frames, so the loop stops after 50 markers when the next start
    /// reaches 100. A cap of zero or less still yields one marker covering every frame.
    /// </summary>
    public IReadOnlyList<MotionTimelineMarker> BuildTimelineMarkers(int totalFrameCount, int maxMarkerCount = 60)
    {
        if (totalFrameCount <= 0)
        {
            return Array.Empty<MotionTimelineMarker>();
        }

        var markerCount = Math.Max(1, Math.Min(totalFrameCount, maxMarkerCount));
        var framesPerMarker = (int)Math.Ceiling(totalFrameCount / (double)markerCount);
        var annotatedFrameIndices = new HashSet<int>(GetAnnotatedFrameIndices());
        var markers = new List<MotionTimelineMarker>(markerCount);

        for (var markerIndex = 0; markerIndex < markerCount; markerIndex++)
        {
            var startFrameIndex = markerIndex * framesPerMarker;
            if (startFrameIndex >= totalFrameCount)
            {
                break;
            }

            var endFrameIndex = Math.Min(totalFrameCount - 1, startFrameIndex + framesPerMarker - 1);
            var anchoredFrameCount = annotatedFrameIndices.Count(frameIndex => frameIndex >= startFrameIndex && frameIndex <= endFrameIndex);
            var markerCenterFrame = (startFrameIndex + endFrameIndex) / 2d;
            // A single-frame session would divide by zero here, so its only marker sits at 0.
            var markerPosition = totalFrameCount <= 1
                ? 0d
                : markerCenterFrame / (totalFrameCount - 1d);

            markers.Add(new MotionTimelineMarker(
                startFrameIndex,
                endFrameIndex,
                anchoredFrameCount,
                markerPosition));
        }

        return markers;
    }

    /// <summary>
    /// Returns only entries carried over from earlier frames, leaving out those anchored on this
    /// frame.
    /// </summary>
    public IReadOnlyList<AnnotationRenderEntry> GetCarryoverOverlayEntries(MotionCaptureSession session, int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(session);

        return BuildRenderEntries(session, frameIndex, includeCurrentFrameEntries: false);
    }

    public IReadOnlyList<AnnotationRenderEntry> GetRenderEntriesForFrame(MotionCaptureSession session, int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(session);

        return BuildRenderEntries(session, frameIndex, includeCurrentFrameEntries: true);
    }

    public bool HasVisibleMarkupForFrame(MotionCaptureSession session, int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(session);

        return GetRenderEntriesForFrame(session, frameIndex).Count > 0;
    }

    /// <summary>
    /// Entries anchored on the current frame always have full opacity at zero elapsed time, so the
    /// visible count minus the anchored count is the carried-over count. For example, 2 anchored
    /// items plus 1 earlier item still fading reports 2 anchored and 1 carried over. The frame
    /// number shown to the user is one-based.
    /// </summary>
    public string CreateScopeSummary(int frameIndex, int totalFrameCount, MotionCaptureSession? session = null)
    {
        if (totalFrameCount <= 0)
        {
            return "Motion markup: no motion session loaded.";
        }

        var normalizedFrameIndex = Math.Clamp(frameIndex, 0, totalFrameCount - 1);
        var currentFrameAnnotationCount = GetFrameAnnotationCount(normalizedFrameIndex);
        var visibleAnnotationCount = BuildVisibleEntryStates(normalizedFrameIndex, totalFrameCount, session)
            .Count(entry => entry.VisibleOpacity > 0);

        var displayFrameNumber = normalizedFrameIndex + 1;
        var annotatedFrameCount = AnnotatedFrameCount;
        var totalAnnotationCount = TotalAnnotationCount;
        var frameScopeDescription = $"frame {displayFrameNumber}/{totalFrameCount}";

        if (currentFrameAnnotationCount > 0)
        {
            if (visibleAnnotationCount <= currentFrameAnnotationCount)
            {
                return $"Motion markup: {frameScopeDescription} has {currentFrameAnnotationCount} anchored item(s). {annotatedFrameCount} frame(s) hold {totalAnnotationCount} markup item(s); timeline markers show anchor points.";
            }

            var visibleCarryoverCount = visibleAnnotationCount - currentFrameAnnotationCount;
            return $"Motion markup: {frameScopeDescription} has {currentFrameAnnotationCount} anchored item(s) and shows {visibleCarryoverCount} carried-over item(s). {annotatedFrameCount} frame(s) hold {totalAnnotationCount} markup item(s).";
        }

        if (visibleAnnotationCount > 0)
        {
            return $"Motion markup: {frameScopeDescription} shows {visibleAnnotationCount} carried-over item(s). {annotatedFrameCount} frame(s) hold {totalAnnotationCount} markup item(s); timeline markers show anchor points.";
        }

        if (annotatedFrameCount > 0)
        {
            return $"Motion markup: {frameScopeDescription} has no anchored markup. {annotatedFrameCount} frame(s) hold {totalAnnotationCount} markup item(s); timeline markers show anchor points.";
        }

        return $"Motion markup: {frameScopeDescription} has no markup yet. Any markup you add can stay visible for a bounded duration.";
    }

    public void Clear()
    {
        _frameMarkup.Clear();
    }

    /// <summary>
    /// Works in two passes. First, each current annotation that is the same object as an unclaimed
    /// existing entry keeps that entry's duration. Then any remaining annotation at position i
    /// takes the duration of existing entry i if that slot is unclaimed, or otherwise the 2 s
    /// default. With existing [A:5, B:3] and current [A, C], A keeps 5 and C inherits 3. With
    /// current [C, A], A claims slot 0, so C gets 2.
    /// </summary>
    private IReadOnlyList<MotionAnnotationEntry> ReconcileEntries(
        IReadOnlyList<MotionAnnotationEntry> existingEntries,
        IReadOnlyList<AnnotationElement> currentAnnotations)
    {
        if (currentAnnotations.Count == 0)
        {
            return Array.Empty<MotionAnnotationEntry>();
        }

        var matchedExistingIndices = new HashSet<int>();
        var reconciledEntries = new MotionAnnotationEntry[currentAnnotations.Count];

        for (var currentIndex = 0; currentIndex < currentAnnotations.Count; currentIndex++)
        {
            var currentAnnotation = currentAnnotations[currentIndex];
            var matchIndex = FindReferenceMatch(existingEntries, currentAnnotation, matchedExistingIndices);
            if (matchIndex >= 0)
            {
                matchedExistingIndices.Add(matchIndex);
                reconciledEntries[currentIndex] = new MotionAnnotationEntry(
                    currentAnnotation,
                    existingEntries[matchIndex].VisibleDurationSeconds);
            }
        }

        for (var currentIndex = 0; currentIndex < currentAnnotations.Count; currentIndex++)
        {
            if (reconciledEntries[currentIndex] is not null)
            {
                continue;
            }

            var inheritedDuration = currentIndex < existingEntries.Count && !matchedExistingIndices.Contains(currentIndex)
                ? existingEntries[currentIndex].VisibleDurationSeconds
                : DefaultVisibleDurationSeconds;
            if (currentIndex < existingEntries.Count)
            {
                matchedExistingIndices.Add(currentIndex);
            }

            reconciledEntries[currentIndex] = new MotionAnnotationEntry(currentAnnotations[currentIndex], inheritedDuration);
        }

        return reconciledEntries;
    }

    /// <summary>
    /// Returns the first unclaimed existing index that holds this exact object, or -1 if there is
    /// none.
    /// </summary>
    private static int FindReferenceMatch(
        IReadOnlyList<MotionAnnotationEntry> existingEntries,
        AnnotationElement currentAnnotation,
        IReadOnlySet<int> matchedExistingIndices)
    {
        for (var existingIndex = 0; existingIndex < existingEntries.Count; existingIndex++)
        {
            if (matchedExistingIndices.Contains(existingIndex))
            {
                continue;
            }

            if (ReferenceEquals(existingEntries[existingIndex].Annotation, currentAnnotation))
            {
                return existingIndex;
            }
        }

        return -1;
    }

    /// <summary>
    /// Clamps the frame into the session and keeps entries with positive opacity. Entries anchored
    /// on the clamped frame are dropped unless includeCurrentFrameEntries is set.
    /// </summary>
    private IReadOnlyList<AnnotationRenderEntry> BuildRenderEntries(
        MotionCaptureSession session,
        int frameIndex,
        bool includeCurrentFrameEntries)
    {
        if (session.FrameCount <= 0)
        {
            return Array.Empty<AnnotationRenderEntry>();
        }

        var normalizedFrameIndex = Math.Clamp(frameIndex, 0, session.FrameCount - 1);
        var renderEntries = BuildVisibleEntryStates(normalizedFrameIndex, session.FrameCount, session)
            .Where(entry => entry.VisibleOpacity > 0 && (includeCurrentFrameEntries || entry.FrameIndex != normalizedFrameIndex))
            .Select(entry => new AnnotationRenderEntry(entry.Entry.Annotation, entry.VisibleOpacity));

        return renderEntries.ToArray();
    }

    /// <summary>
    /// Skips markup anchored after the current frame and measures the time elapsed since each
    /// earlier or current anchor. With a session, the frames' OffsetMilliseconds are used. Without
    /// one, each frame counts as one second, so frame 7 seen from an anchor at frame 5 is 2 s
    /// elapsed. Results follow ascending anchor frame, then entry order.
    /// </summary>
    private IReadOnlyList<(int FrameIndex, MotionAnnotationEntry Entry, double VisibleOpacity)> BuildVisibleEntryStates(
        int frameIndex,
        int totalFrameCount,
        MotionCaptureSession? session)
    {
        if (totalFrameCount <= 0)
        {
            return Array.Empty<(int FrameIndex, MotionAnnotationEntry Entry, double VisibleOpacity)>();
        }

        var normalizedFrameIndex = Math.Clamp(frameIndex, 0, totalFrameCount - 1);
        var currentTimeMilliseconds = session is null
            ? normalizedFrameIndex * 1000d
            : session.Frames[normalizedFrameIndex].OffsetMilliseconds;
        var states = new List<(int FrameIndex, MotionAnnotationEntry Entry, double VisibleOpacity)>();

        foreach (var markup in _frameMarkup.Values.OrderBy(markup => markup.FrameIndex))
        {
            if (markup.FrameIndex > normalizedFrameIndex)
            {
                continue;
            }

            var annotationTimeMilliseconds = session is null
                ? markup.FrameIndex * 1000d
                : session.Frames[Math.Clamp(markup.FrameIndex, 0, totalFrameCount - 1)].OffsetMilliseconds;
            // Floored at zero so that offsets which do not increase cannot produce negative
            // elapsed time.
            var elapsedSeconds = Math.Max(0d, (currentTimeMilliseconds - annotationTimeMilliseconds) / 1000d);

            foreach (var entry in markup.Entries)
            {
                var visibleOpacity = ResolveVisibleOpacity(entry.VisibleDurationSeconds, elapsedSeconds);
                if (visibleOpacity <= 0)
                {
                    continue;
                }

                states.Add((markup.FrameIndex, entry, visibleOpacity));
            }
        }

        return states;
    }

    /// <summary>
    /// Opacity stays at 1 until the last second of the snapped duration, then falls linearly to 0.
    /// For a 3 s duration the fade starts at 2 s, so 2.5 s elapsed gives 0.5 and 3 s gives 0, which
    /// callers filter out. For 1 s the fade starts at once, so 0.25 s gives 0.75.
    /// </summary>
    private static double ResolveVisibleOpacity(double visibleDurationSeconds, double elapsedSeconds)
    {
        var normalizedDuration = NormalizeVisibleDurationSeconds(visibleDurationSeconds);
        if (elapsedSeconds > normalizedDuration)
        {
            return 0d;
        }

        var fadeDuration = Math.Min(FadeOutDurationSeconds, normalizedDuration);
        var fadeStart = normalizedDuration - fadeDuration;
        if (elapsedSeconds <= fadeStart)
        {
            return 1d;
        }

        var fadeProgress = (elapsedSeconds - fadeStart) / fadeDuration;
        return Math.Clamp(1d - fadeProgress, 0d, 1d);
    }

    /// <summary>
    /// Picks the option closest to the request, preferring the shorter one on a tie, so 0.2 s
    /// becomes 1 s and 4 s becomes 3 s. The default applies only if the chosen option is below the
    /// one-second minimum.
    /// </summary>
    private static double NormalizeVisibleDurationSeconds(double visibleDurationSeconds)
    {
        var normalizedDuration = DurationOptions
            .Select(option => option.Seconds)
            .OrderBy(seconds => Math.Abs(seconds - visibleDurationSeconds))
            .ThenBy(seconds => seconds)
            .FirstOrDefault();

        return normalizedDuration >= MinimumVisibleDurationSeconds ? normalizedDuration : DefaultVisibleDurationSeconds;
    }
}
