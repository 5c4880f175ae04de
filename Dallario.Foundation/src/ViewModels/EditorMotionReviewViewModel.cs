/*
 * Stores the motion review panel's state for binding and raises PropertyChanged for each stored
 * property and for the derived values that read it. Stored setters go through SetField, which
 * reports whether the value changed. Only on a real change do the session, frame-count and
 * trim-bound setters call OnTrimPresentationChanged to re-announce the computed trim spans and
 * CanResetTrim, and the session and frame-count setters also re-announce CanReview. Derived
 * properties such as CanReview, the trim spans and the playback labels hold no state and are
 * recomputed on each read, so their notifications are the only way bound views learn they changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dallario.Models;

namespace Dallario.ViewModels;

/// <summary>
/// Holds motion session review state (playback, trim, export progress) for the capture editor.
/// </summary>
public sealed class EditorMotionReviewViewModel : INotifyPropertyChanged
{
    private string _actionSummary = "Motion: waiting for more captures.";
    private string _markupSummary = "Motion markup: no motion session loaded.";
    private string _playbackSummary = "No motion session loaded.";
    private string _playbackPositionLabel = "Frame 0/0";
    private string _trimSummary = "Trim: full session.";
    private string _exportProgressLabel = "No motion export running.";
    private string _sessionCountLabel = string.Empty;
    private IReadOnlyList<AnnotationRenderEntry> _visibleOverlayAnnotations = Array.Empty<AnnotationRenderEntry>();
    private IReadOnlyList<MotionTimelineMarker> _timelineMarkers = Array.Empty<MotionTimelineMarker>();
    private bool _hasActiveSession;
    private bool _isPlaybackActive;
    private bool _isPlaybackLoopEnabled = true;
    private bool _isExportInProgress;
    private bool _isExportProgressIndeterminate;
    private int _frameCount;
    private int _frameIndex;
    /// <summary>
    /// Trim bounds are inclusive frame indexes. CanResetTrim treats a trim as full only when start
    /// is 0 and end is FrameCount - 1, so these defaults of 0 and 0 read as a one-frame selection
    /// once FrameCount is above 1.
    /// </summary>
    private int _trimStartFrameIndex;
    private int _trimEndFrameIndex;
    private double _scrubMaximum;
    private double _scrubValue;
    private double _exportProgressValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string ActionSummary
    {
        get => _actionSummary;
        set => SetField(ref _actionSummary, value);
    }

    public string MarkupSummary
    {
        get => _markupSummary;
        set => SetField(ref _markupSummary, value);
    }

    public string PlaybackSummary
    {
        get => _playbackSummary;
        set => SetField(ref _playbackSummary, value);
    }

    public string PlaybackPositionLabel
    {
        get => _playbackPositionLabel;
        set => SetField(ref _playbackPositionLabel, value);
    }

    public string TrimSummary
    {
        get => _trimSummary;
        set => SetField(ref _trimSummary, value);
    }

    public string ExportProgressLabel
    {
        get => _exportProgressLabel;
        set => SetField(ref _exportProgressLabel, value);
    }

    public bool HasActiveSession
    {
        get => _hasActiveSession;
        set
        {
            // Dependent notifications are raised only when SetField reports a change, so assigning
            // the same value again stays silent.
            if (SetField(ref _hasActiveSession, value))
            {
                OnPropertyChanged(nameof(CanReview));
                OnTrimPresentationChanged();
            }
        }
    }

    public bool IsPlaybackActive
    {
        get => _isPlaybackActive;
        set
        {
            if (SetField(ref _isPlaybackActive, value))
            {
                OnPropertyChanged(nameof(PlaybackButtonLabel));
                OnPropertyChanged(nameof(PlaybackIconGlyph));
            }
        }
    }

    public bool IsPlaybackLoopEnabled
    {
        get => _isPlaybackLoopEnabled;
        set => SetField(ref _isPlaybackLoopEnabled, value);
    }

    public bool IsExportInProgress
    {
        get => _isExportInProgress;
        set
        {
            if (SetField(ref _isExportInProgress, value))
                OnPropertyChanged(nameof(CanCancelExport));
        }
    }

    public bool IsExportProgressIndeterminate
    {
        get => _isExportProgressIndeterminate;
        set => SetField(ref _isExportProgressIndeterminate, value);
    }

    public int FrameCount
    {
        get => _frameCount;
        set
        {
            if (SetField(ref _frameCount, value))
            {
                OnPropertyChanged(nameof(CanReview));
                OnTrimPresentationChanged();
            }
        }
    }

    public int FrameIndex
    {
        get => _frameIndex;
        set => SetField(ref _frameIndex, value);
    }

    public int TrimStartFrameIndex
    {
        get => _trimStartFrameIndex;
        set
        {
            if (SetField(ref _trimStartFrameIndex, value))
                OnTrimPresentationChanged();
        }
    }

    public int TrimEndFrameIndex
    {
        get => _trimEndFrameIndex;
        set
        {
            if (SetField(ref _trimEndFrameIndex, value))
                OnTrimPresentationChanged();
        }
    }

    public string SessionCountLabel
    {
        get => _sessionCountLabel;
        set
        {
            if (SetField(ref _sessionCountLabel, value))
                OnPropertyChanged(nameof(HasSessionCount));
        }
    }

    public bool HasSessionCount => !string.IsNullOrWhiteSpace(_sessionCountLabel);

    public IReadOnlyList<AnnotationRenderEntry> VisibleOverlayAnnotations
    {
        get => _visibleOverlayAnnotations;
        // A null list is stored as an empty array, so readers never see null here.
        set => SetField(ref _visibleOverlayAnnotations, value ?? Array.Empty<AnnotationRenderEntry>());
    }

    public IReadOnlyList<MotionTimelineMarker> TimelineMarkers
    {
        get => _timelineMarkers;
        set
        {
            if (SetField(ref _timelineMarkers, value ?? Array.Empty<MotionTimelineMarker>()))
                OnPropertyChanged(nameof(HasTimelineMarkers));
        }
    }

    /// <summary>
    /// An empty list gives false. Because this is computed on read, its notification is raised only
    /// when the marker list is replaced, not when an item inside it changes.
    /// </summary>
    public bool HasTimelineMarkers => _timelineMarkers.Any(marker => marker.HasAnnotations);

    public double ScrubMaximum
    {
        get => _scrubMaximum;
        set => SetField(ref _scrubMaximum, value);
    }

    public double ScrubValue
    {
        get => _scrubValue;
        set => SetField(ref _scrubValue, value);
    }

    public double ExportProgressValue
    {
        get => _exportProgressValue;
        set => SetField(ref _exportProgressValue, value);
    }

    /// <summary>
    /// Review needs an active session with at least two frames, so a one-frame session gives false.
    /// </summary>
    public bool CanReview => HasActiveSession && FrameCount >= 2;

    /// <summary>
    /// True when the trim leaves out at least one frame at either end, e.g. FrameCount 10 with
    /// start 0 and end 8.
    /// </summary>
    public bool CanResetTrim =>
        HasActiveSession
        && FrameCount > 0
        && (TrimStartFrameIndex > 0 || TrimEndFrameIndex < FrameCount - 1);

    /// <summary>
    /// Returns the same value as CanResetTrim and is notified alongside it in
    /// OnTrimPresentationChanged.
    /// </summary>
    public bool HasTrimSelection => CanResetTrim;

    public bool CanCancelExport => IsExportInProgress;

    public string PlaybackButtonLabel => IsPlaybackActive ? "Pause" : "Play";

    public string PlaybackIconGlyph => IsPlaybackActive ? "\uE769" : "\uE768";

    /// <summary>
    /// Counts the frames before the trim start, clamped to 0..FrameCount, so a start of 12 in a
    /// 10-frame session gives 10.
    /// </summary>
    public int TrimLeadingFrameSpan =>
        HasActiveSession && FrameCount > 0
            ? Math.Clamp(TrimStartFrameIndex, 0, FrameCount)
            : 0;

    public int TrimSelectedFrameSpan
    {
        get
        {
            if (!HasActiveSession || FrameCount <= 0)
                return 0;

            // Start is clamped to a valid index and end to at least start, so reversed bounds
            // still yield one frame. FrameCount 10 with start 5 and end 3 gives end 5 and a span
            // of 1; start 2 and end 6 gives 5.
            var start = Math.Clamp(TrimStartFrameIndex, 0, FrameCount - 1);
            var end = Math.Clamp(TrimEndFrameIndex, start, FrameCount - 1);
            return Math.Max(0, end - start + 1);
        }
    }

    /// <summary>
    /// Counts what remains after the leading and selected spans, floored at 0. FrameCount 10 with
    /// start 2 and end 6 gives 10 - 2 - 5 = 3. With start 12, leading 10 plus selected 1 exceeds
    /// 10, so the floor yields 0.
    /// </summary>
    public int TrimTrailingFrameSpan =>
        HasActiveSession && FrameCount > 0
            ? Math.Max(0, FrameCount - TrimLeadingFrameSpan - TrimSelectedFrameSpan)
            : 0;

    /// <summary>
    /// Stores the value and raises PropertyChanged under the calling property's name, returning
    /// true only on a change. For list properties the default comparer uses the list type's Equals,
    /// which for arrays is reference identity.
    /// </summary>
    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Re-announces every value derived from session, frame count and trim bounds. A new derived
    /// trim property has to be added here, or bound views keep showing its old value.
    /// </summary>
    private void OnTrimPresentationChanged()
    {
        OnPropertyChanged(nameof(CanResetTrim));
        OnPropertyChanged(nameof(HasTrimSelection));
        OnPropertyChanged(nameof(TrimLeadingFrameSpan));
        OnPropertyChanged(nameof(TrimSelectedFrameSpan));
        OnPropertyChanged(nameof(TrimTrailingFrameSpan));
    }
}
