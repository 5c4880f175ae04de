/*
 * Holds the bindable state of the capture editor workspace: the latest and comparison capture
 * images, status and guide text, guide-builder and gallery flags, viewport zoom and the
 * before/after compare view. Other code writes the properties. Each setter drops a write that
 * matches the stored value and otherwise raises PropertyChanged for itself and for the computed
 * properties that read it. The swipe-compare geometry is never stored: it is recomputed on every
 * read from the surface width, the surface height and the split ratio, so those setters and the
 * compare-mode setters must keep announcing the derived names.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Dallario.Models;
using WpfRect = System.Windows.Rect;

namespace Dallario.ViewModels;

public sealed class EditorCaptureWorkspaceViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Shared empty read-only collection used as the starting GuideSteps value, so HasGuideSteps
    /// can read Count before any steps are assigned.
    /// </summary>
    private static readonly ReadOnlyObservableCollection<GuideDraftStep> EmptyGuideSteps = new(new ObservableCollection<GuideDraftStep>());

    private System.Windows.Media.Imaging.BitmapSource? _comparisonCaptureImage;
    /// <summary>
    /// The string fields start with placeholder text that bindings show until other code writes
    /// real values.
    /// </summary>
    private string _comparisonSummary = "No comparison capture loaded.";
    private double _captureViewportScale = 1d;
    private double _captureSurfaceHeight;
    private double _captureSurfaceWidth;
    private bool _canExportGuide;
    private bool _canOpenGuideBuilder;
    private bool _canResetGuide;
    private bool _isCapturePreviewCheckpointActive;
    private int _guideSessionItemCount;
    private bool _hasCapture;
    private bool _hasComparisonCapture;
    private bool _isCompareMode;
    private bool _isPreviewBeforeEditingEnabled;
    private CompareViewMode _compareViewMode;
    private bool _isCaptureViewportFitMode = true;
    private bool _isCaptureGalleryVisible = true;
    /// <summary>
    /// The split ratio starts at 0.5, so with a surface 800 wide the divider begins at 400.
    /// </summary>
    private double _compareSwipeSplitRatio = 0.5d;
    private string _guideBuilderSummary = "Guide builder: waiting for captures.";
    private string _guideDocumentSubtitle = string.Empty;
    private string _guideDocumentTitle = "Dallario Guide";
    private ReadOnlyObservableCollection<GuideDraftStep> _guideSteps = EmptyGuideSteps;
    private string _guideSummary = "Guide: waiting for more captures.";
    private bool _isGuideBuilderVisible;
    private System.Windows.Media.Imaging.BitmapSource? _lastCaptureImage;
    private string _lastCaptureSummary = "No capture yet.";
    private string _lastSavedFilePath = "No PNG file saved yet.";

    public event PropertyChangedEventHandler? PropertyChanged;

    public System.Windows.Media.Imaging.BitmapSource? LastCaptureImage
    {
        get => _lastCaptureImage;
        set
        {
            // Images are compared by reference, so assigning a different bitmap object with
            // identical pixels still notifies, while assigning the same object again does nothing.
            if (ReferenceEquals(_lastCaptureImage, value))
            {
                return;
            }

            _lastCaptureImage = value;
            OnPropertyChanged();
        }
    }

    public string LastCaptureSummary
    {
        get => _lastCaptureSummary;
        set
        {
            // String == compares text ordinally, so a new string instance with the same characters
            // raises no event.
            if (_lastCaptureSummary == value)
            {
                return;
            }

            _lastCaptureSummary = value;
            OnPropertyChanged();
        }
    }

    public string ComparisonSummary
    {
        get => _comparisonSummary;
        set
        {
            if (_comparisonSummary == value)
            {
                return;
            }

            _comparisonSummary = value;
            OnPropertyChanged();
        }
    }

    public string GuideSummary
    {
        get => _guideSummary;
        set
        {
            if (_guideSummary == value)
            {
                return;
            }

            _guideSummary = value;
            OnPropertyChanged();
        }
    }

    public string GuideBuilderSummary
    {
        get => _guideBuilderSummary;
        set
        {
            if (_guideBuilderSummary == value)
            {
                return;
            }

            _guideBuilderSummary = value;
            OnPropertyChanged();
        }
    }

    public string GuideDocumentTitle
    {
        get => _guideDocumentTitle;
        set
        {
            if (_guideDocumentTitle == value)
            {
                return;
            }

            _guideDocumentTitle = value;
            OnPropertyChanged();
        }
    }

    public string GuideDocumentSubtitle
    {
        get => _guideDocumentSubtitle;
        set
        {
            if (_guideDocumentSubtitle == value)
            {
                return;
            }

            _guideDocumentSubtitle = value;
            OnPropertyChanged();
        }
    }

    public string LastSavedFilePath
    {
        get => _lastSavedFilePath;
        set
        {
            if (_lastSavedFilePath == value)
            {
                return;
            }

            _lastSavedFilePath = value;
            OnPropertyChanged();
        }
    }

    public bool HasCapture
    {
        get => _hasCapture;
        set
        {
            if (_hasCapture == value)
            {
                return;
            }

            _hasCapture = value;
            OnPropertyChanged();
        }
    }

    public bool HasComparisonCapture
    {
        get => _hasComparisonCapture;
        set
        {
            if (_hasComparisonCapture == value)
            {
                return;
            }

            _hasComparisonCapture = value;
            OnPropertyChanged();
        }
    }

    public bool CanExportGuide
    {
        get => _canExportGuide;
        set
        {
            if (_canExportGuide == value)
            {
                return;
            }

            _canExportGuide = value;
            OnPropertyChanged();
        }
    }

    public bool CanOpenGuideBuilder
    {
        get => _canOpenGuideBuilder;
        set
        {
            if (_canOpenGuideBuilder == value)
            {
                return;
            }

            _canOpenGuideBuilder = value;
            OnPropertyChanged();
        }
    }

    public bool CanResetGuide
    {
        get => _canResetGuide;
        set
        {
            if (_canResetGuide == value)
            {
                return;
            }

            _canResetGuide = value;
            OnPropertyChanged();
        }
    }

    public ReadOnlyObservableCollection<GuideDraftStep> GuideSteps
    {
        get => _guideSteps;
        set
        {
            // Only replacing the collection instance raises HasGuideSteps here; items added to or
            // removed from the same collection do not pass through this setter.
            if (ReferenceEquals(_guideSteps, value))
            {
                return;
            }

            _guideSteps = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasGuideSteps));
        }
    }

    public bool HasGuideSteps
        => _guideSteps.Count > 0;

    public double CaptureSurfaceWidth
    {
        get => _captureSurfaceWidth;
        set
        {
            // Differences under 0.001 count as no change, e.g. going from 640.0 to 640.0004 keeps
            // 640.0 and raises nothing, so tiny floating-point variations in a measured size do
            // not re-notify.
            if (Math.Abs(_captureSurfaceWidth - value) < 0.001d)
            {
                return;
            }

            _captureSurfaceWidth = value;
            OnPropertyChanged();
            // The divider offset, both divider positions and both clip rects all scale with the
            // width, so their bindings must re-read as well.
            OnPropertyChanged(nameof(CompareSwipeDividerOffset));
            OnPropertyChanged(nameof(CompareSwipeDividerVisualLeft));
            OnPropertyChanged(nameof(CompareSwipeThumbLeft));
            OnPropertyChanged(nameof(CompareSwipeReferenceClipRect));
            OnPropertyChanged(nameof(CompareSwipeCurrentClipRect));
        }
    }

    public double CaptureViewportScale
    {
        get => _captureViewportScale;
        set
        {
            // Uses the same 0.001 tolerance as the surface size setters.
            if (Math.Abs(_captureViewportScale - value) < 0.001d)
            {
                return;
            }

            _captureViewportScale = value;
            OnPropertyChanged();
        }
    }

    public bool IsCaptureViewportFitMode
    {
        get => _isCaptureViewportFitMode;
        set
        {
            if (_isCaptureViewportFitMode == value)
            {
                return;
            }

            _isCaptureViewportFitMode = value;
            OnPropertyChanged();
        }
    }

    public bool IsCaptureGalleryVisible
    {
        get => _isCaptureGalleryVisible;
        set
        {
            if (_isCaptureGalleryVisible == value)
            {
                return;
            }

            _isCaptureGalleryVisible = value;
            OnPropertyChanged();
        }
    }

    public bool IsPreviewBeforeEditingEnabled
    {
        get => _isPreviewBeforeEditingEnabled;
        set
        {
            if (_isPreviewBeforeEditingEnabled == value)
            {
                return;
            }

            _isPreviewBeforeEditingEnabled = value;
            OnPropertyChanged();
        }
    }

    public bool IsCapturePreviewCheckpointActive
    {
        get => _isCapturePreviewCheckpointActive;
        set
        {
            if (_isCapturePreviewCheckpointActive == value)
            {
                return;
            }

            _isCapturePreviewCheckpointActive = value;
            OnPropertyChanged();
        }
    }

    public double CaptureSurfaceHeight
    {
        get => _captureSurfaceHeight;
        set
        {
            if (Math.Abs(_captureSurfaceHeight - value) < 0.001d)
            {
                return;
            }

            _captureSurfaceHeight = value;
            OnPropertyChanged();
            // Height feeds both clip rects and the vertical thumb position, but none of the
            // horizontal divider values.
            OnPropertyChanged(nameof(CompareSwipeReferenceClipRect));
            OnPropertyChanged(nameof(CompareSwipeCurrentClipRect));
            OnPropertyChanged(nameof(CompareSwipeThumbTop));
        }
    }

    public int GuideSessionItemCount
    {
        get => _guideSessionItemCount;
        set
        {
            if (_guideSessionItemCount == value)
            {
                return;
            }

            _guideSessionItemCount = value;
            OnPropertyChanged();
            // The flag and the label are both computed from the count, so they are raised with it.
            OnPropertyChanged(nameof(HasGuideSessionCount));
            OnPropertyChanged(nameof(GuideSessionCountLabel));
        }
    }

    public bool HasGuideSessionCount
        => _guideSessionItemCount > 0;
    /// <summary>
    /// Formatted with the invariant culture, so the text does not depend on the current thread
    /// culture.
    /// </summary>
    public string GuideSessionCountLabel
        => _guideSessionItemCount.ToString(CultureInfo.InvariantCulture);
    public bool IsCompareMode
    {
        get => _isCompareMode;
        set
        {
            if (_isCompareMode == value)
            {
                return;
            }

            _isCompareMode = value;
            OnPropertyChanged();
            // The current-image clip changes shape depending on whether compare mode is on.
            OnPropertyChanged(nameof(CompareSwipeCurrentClipRect));
        }
    }

    public CompareViewMode CompareViewMode
    {
        get => _compareViewMode;
        set
        {
            if (_compareViewMode == value)
            {
                return;
            }

            _compareViewMode = value;
            OnPropertyChanged();
            // Both view flags and the current-image clip are computed from the mode, so one mode
            // change re-notifies all three.
            OnPropertyChanged(nameof(IsSideBySideCompareView));
            OnPropertyChanged(nameof(IsSwipeCompareView));
            OnPropertyChanged(nameof(CompareSwipeCurrentClipRect));
        }
    }

    public bool IsSideBySideCompareView
    {
        get => CompareViewMode == CompareViewMode.SideBySide;
        set
        {
            // Writing true switches the mode through the CompareViewMode setter, which raises both
            // view flags.
            if (value)
            {
                CompareViewMode = CompareViewMode.SideBySide;
                return;
            }

            // Writing false never changes the mode; if side-by-side is still current, the
            // notification makes bindings read the getter again and get true back, so the flag is
            // turned off only by choosing another mode.
            if (CompareViewMode == CompareViewMode.SideBySide)
            {
                OnPropertyChanged();
            }
        }
    }

    public bool IsSwipeCompareView
    {
        get => CompareViewMode == CompareViewMode.Swipe;
        set
        {
            if (value)
            {
                CompareViewMode = CompareViewMode.Swipe;
                return;
            }

            // As with the side-by-side flag, writing false leaves swipe selected and re-notifies,
            // so bindings fall back to true.
            if (CompareViewMode == CompareViewMode.Swipe)
            {
                OnPropertyChanged();
            }
        }
    }

    public double CompareSwipeSplitRatio
    {
        get => _compareSwipeSplitRatio;
        set
        {
            // The value is clamped to [0, 1] before comparing, e.g. 1.4 stores 1 and -0.2 stores
            // 0; the finer 0.0001 tolerance on a unitless ratio is 0.08 units on a surface 800
            // wide.
            var clamped = Math.Clamp(value, 0d, 1d);
            if (Math.Abs(_compareSwipeSplitRatio - clamped) < 0.0001d)
            {
                return;
            }

            _compareSwipeSplitRatio = clamped;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CompareSwipeDividerOffset));
            OnPropertyChanged(nameof(CompareSwipeDividerVisualLeft));
            OnPropertyChanged(nameof(CompareSwipeThumbLeft));
            OnPropertyChanged(nameof(CompareSwipeReferenceClipRect));
            OnPropertyChanged(nameof(CompareSwipeCurrentClipRect));
        }
    }

    /// <summary>
    /// Divider x position in surface units, e.g. width 800 × ratio 0.25 gives 200.
    /// </summary>
    public double CompareSwipeDividerOffset
        => _captureSurfaceWidth * _compareSwipeSplitRatio;

    /// <summary>
    /// Offset 200 gives 199 here; the result is floored at 0 when the offset is below 1.
    /// </summary>
    public double CompareSwipeDividerVisualLeft
        => Math.Max(0, CompareSwipeDividerOffset - 1d);

    /// <summary>
    /// Offset 200 gives 191; offsets below 9 give 0.
    /// </summary>
    public double CompareSwipeThumbLeft
        => Math.Max(0, CompareSwipeDividerOffset - 9d);

    /// <summary>
    /// Height 400 gives 400 / 2 − 18 = 182; heights below 36 give 0.
    /// </summary>
    public double CompareSwipeThumbTop
        => Math.Max(0, _captureSurfaceHeight / 2d - 18d);

    /// <summary>
    /// The reference image is clipped to the area left of the divider, e.g. width 800, ratio 0.25
    /// and height 400 give (0, 0, 200, 400); Math.Max keeps the sizes non-negative, because the WPF
    /// Rect constructor throws on a negative width or height.
    /// </summary>
    public WpfRect CompareSwipeReferenceClipRect
        => new(0, 0, Math.Max(0, CompareSwipeDividerOffset), Math.Max(0, _captureSurfaceHeight));

    /// <summary>
    /// Only swipe compare clips the current image to the right of the divider, e.g. (200, 0, 600,
    /// 400) in the same example; in side-by-side view, or with compare off, it gets the whole
    /// surface (0, 0, 800, 400).
    /// </summary>
    public WpfRect CompareSwipeCurrentClipRect
        => IsCompareMode && IsSwipeCompareView
            ? new WpfRect(Math.Max(0, CompareSwipeDividerOffset), 0, Math.Max(0, _captureSurfaceWidth - CompareSwipeDividerOffset), Math.Max(0, _captureSurfaceHeight))
            : new WpfRect(0, 0, Math.Max(0, _captureSurfaceWidth), Math.Max(0, _captureSurfaceHeight));

    public bool IsGuideBuilderVisible
    {
        get => _isGuideBuilderVisible;
        set
        {
            if (_isGuideBuilderVisible == value)
            {
                return;
            }

            _isGuideBuilderVisible = value;
            OnPropertyChanged();
        }
    }

    public System.Windows.Media.Imaging.BitmapSource? ComparisonCaptureImage
    {
        get => _comparisonCaptureImage;
        set
        {
            if (ReferenceEquals(_comparisonCaptureImage, value))
            {
                return;
            }

            _comparisonCaptureImage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// CallerMemberName supplies the calling setter's name, while computed properties are raised by
    /// passing nameof explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
