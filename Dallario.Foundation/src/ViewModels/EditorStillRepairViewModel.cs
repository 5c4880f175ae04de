/*
 * Holds the state of a still-image repair tool for data binding in WPF: selection mode, brush
 * size, the target and source selection geometry, a preview image and a target selection overlay,
 * a brush cursor overlay, and flags that enable or disable actions. Other code computes these
 * values and assigns them. Each setter raises PropertyChanged only when the stored value really
 * changes. Read-only properties such as the mode flags, BrushSizeSummary, SourceRegionButtonLabel
 * and the Has...Image flags have no fields of their own, so the setters of the values they read
 * raise events for them as well. Clear returns the per-selection state to its defaults and leaves
 * SelectionMode, BrushSize and IsActive as they are.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Dallario.Models;

namespace Dallario.ViewModels;

public sealed class EditorStillRepairViewModel : INotifyPropertyChanged, IEditorSurfaceSelectionViewModel
{
    private bool _isActive;
    private bool _hasSelection;
    private bool _hasSourceSelection;
    private bool _canSelectSourceRegion;
    private bool _canClearSourceSelection;
    private bool _canApplyRepair;
    private bool _isSourceRegionSelectionActive;
    private bool _isPreviewPending;
    /// <summary>
    /// Starts as an empty array, not null, and the setter turns null into an empty array, so bound
    /// views always get a list to enumerate.
    /// </summary>
    private IReadOnlyList<AnnotationSelectionHandle> _selectionHandles = Array.Empty<AnnotationSelectionHandle>();
    private EditorStillRepairSelectionMode _selectionMode = EditorStillRepairSelectionMode.Brush;
    /// <summary>
    /// The default of 20 lies inside the 2 to 128 range that the BrushSize setter enforces.
    /// </summary>
    private int _brushSize = 20;
    private string _previewStatusMessage = string.Empty;
    private BitmapSource? _previewImage;
    private BitmapSource? _targetSelectionOverlayImage;
    private double _selectionLeft;
    private double _selectionTop;
    private double _selectionWidth;
    private double _selectionHeight;
    private double _selectionRight;
    private double _selectionBottom;
    private double _outsideRightWidth;
    private double _outsideBottomHeight;
    private double _actionBarLeft;
    private double _actionBarTop;

    private double _sourceSelectionLeft;
    private double _sourceSelectionTop;
    private double _sourceSelectionWidth;
    private double _sourceSelectionHeight;
    private double _sourceSelectionRight;
    private double _sourceSelectionBottom;
    private bool _showBrushCursorOverlay;
    private double _brushCursorLeft;
    private double _brushCursorTop;
    private double _brushCursorDiameter;

    public event PropertyChangedEventHandler? PropertyChanged;

    public EditorStillRepairSelectionMode SelectionMode
    {
        get => _selectionMode;
        set
        {
            // SetField returns false when the mode is unchanged, so the two derived mode flags are
            // announced only after a real change.
            if (!SetField(ref _selectionMode, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsRectangleSelectionMode));
            OnPropertyChanged(nameof(IsBrushSelectionMode));
        }
    }

    public bool IsRectangleSelectionMode => SelectionMode == EditorStillRepairSelectionMode.Rectangle;

    public bool IsBrushSelectionMode => SelectionMode == EditorStillRepairSelectionMode.Brush;

    public int BrushSize
    {
        get => _brushSize;
        set
        {
            // Out-of-range input is clamped, not rejected: 200 is stored as 128 and 0 as 2. If the
            // clamped value equals the current size, for example 500 while the size is already
            // 128, no event is raised.
            var normalizedValue = Math.Clamp(value, 2, 128);
            if (!SetField(ref _brushSize, normalizedValue))
            {
                return;
            }

            OnPropertyChanged(nameof(BrushSizeSummary));
        }
    }

    /// <summary>
    /// Formats the clamped size, for example "20 px", and is re-announced by the BrushSize setter.
    /// </summary>
    public string BrushSizeSummary => $"{BrushSize} px";

    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    public bool HasSelection
    {
        get => _hasSelection;
        set => SetField(ref _hasSelection, value);
    }

    public bool HasSourceSelection
    {
        get => _hasSourceSelection;
        set
        {
            if (!SetField(ref _hasSourceSelection, value))
            {
                return;
            }

            // SourceRegionButtonLabel reads both this flag and IsSourceRegionSelectionActive, so
            // both setters must announce it.
            OnPropertyChanged(nameof(SourceRegionButtonLabel));
        }
    }

    public bool CanSelectSourceRegion
    {
        get => _canSelectSourceRegion;
        set => SetField(ref _canSelectSourceRegion, value);
    }

    public bool CanClearSourceSelection
    {
        get => _canClearSourceSelection;
        set => SetField(ref _canClearSourceSelection, value);
    }

    public bool CanApplyRepair
    {
        get => _canApplyRepair;
        set => SetField(ref _canApplyRepair, value);
    }

    public bool IsSourceRegionSelectionActive
    {
        get => _isSourceRegionSelectionActive;
        set
        {
            if (!SetField(ref _isSourceRegionSelectionActive, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SourceRegionButtonLabel));
        }
    }

    public bool IsPreviewPending
    {
        get => _isPreviewPending;
        set => SetField(ref _isPreviewPending, value);
    }

    public string PreviewStatusMessage
    {
        get => _previewStatusMessage;
        // Null is stored as an empty string, so the message is never null.
        set => SetField(ref _previewStatusMessage, value ?? string.Empty);
    }

    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        set
        {
            // Compares by instance identity, so assigning the same bitmap object again raises
            // nothing, while a different instance always notifies. HasPreviewImage is announced
            // together with it because it has no field of its own.
            if (ReferenceEquals(_previewImage, value))
            {
                return;
            }

            _previewImage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasPreviewImage));
        }
    }

    public bool HasPreviewImage => _previewImage is not null;

    public BitmapSource? TargetSelectionOverlayImage
    {
        get => _targetSelectionOverlayImage;
        set
        {
            // Uses the same identity check as PreviewImage, and HasTargetSelectionOverlayImage is
            // re-announced alongside.
            if (ReferenceEquals(_targetSelectionOverlayImage, value))
            {
                return;
            }

            _targetSelectionOverlayImage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasTargetSelectionOverlayImage));
        }
    }

    public bool HasTargetSelectionOverlayImage => _targetSelectionOverlayImage is not null;

    /// <summary>
    /// An active source selection takes priority: while IsSourceRegionSelectionActive is true the
    /// label is "Selecting Source", even if HasSourceSelection is also true.
    /// </summary>
    public string SourceRegionButtonLabel => IsSourceRegionSelectionActive
        ? "Selecting Source"
        : HasSourceSelection
            ? "Adjust Source"
            : "Pick Source";

    /// <summary>
    /// Every geometry setter goes through SetDoubleField, so changes smaller than 0.001 are ignored
    /// and do not trigger a layout update.
    /// </summary>
    public double SelectionLeft { get => _selectionLeft; set => SetDoubleField(ref _selectionLeft, value); }
    public double SelectionTop { get => _selectionTop; set => SetDoubleField(ref _selectionTop, value); }
    public double SelectionWidth { get => _selectionWidth; set => SetDoubleField(ref _selectionWidth, value); }
    public double SelectionHeight { get => _selectionHeight; set => SetDoubleField(ref _selectionHeight, value); }
    public double SelectionRight { get => _selectionRight; set => SetDoubleField(ref _selectionRight, value); }
    public double SelectionBottom { get => _selectionBottom; set => SetDoubleField(ref _selectionBottom, value); }
    public double OutsideRightWidth { get => _outsideRightWidth; set => SetDoubleField(ref _outsideRightWidth, value); }
    public double OutsideBottomHeight { get => _outsideBottomHeight; set => SetDoubleField(ref _outsideBottomHeight, value); }
    public double ActionBarLeft { get => _actionBarLeft; set => SetDoubleField(ref _actionBarLeft, value); }
    public double ActionBarTop { get => _actionBarTop; set => SetDoubleField(ref _actionBarTop, value); }
    public double SourceSelectionLeft { get => _sourceSelectionLeft; set => SetDoubleField(ref _sourceSelectionLeft, value); }
    public double SourceSelectionTop { get => _sourceSelectionTop; set => SetDoubleField(ref _sourceSelectionTop, value); }
    public double SourceSelectionWidth { get => _sourceSelectionWidth; set => SetDoubleField(ref _sourceSelectionWidth, value); }
    public double SourceSelectionHeight { get => _sourceSelectionHeight; set => SetDoubleField(ref _sourceSelectionHeight, value); }
    public double SourceSelectionRight { get => _sourceSelectionRight; set => SetDoubleField(ref _sourceSelectionRight, value); }
    public double SourceSelectionBottom { get => _sourceSelectionBottom; set => SetDoubleField(ref _sourceSelectionBottom, value); }

    public IReadOnlyList<AnnotationSelectionHandle> SelectionHandles
    {
        get => _selectionHandles;
        // Null becomes an empty array here as well, keeping the field's non-null invariant after
        // construction.
        set => SetField(ref _selectionHandles, value ?? Array.Empty<AnnotationSelectionHandle>());
    }

    public bool ShowBrushCursorOverlay
    {
        get => _showBrushCursorOverlay;
        set => SetField(ref _showBrushCursorOverlay, value);
    }

    public double BrushCursorLeft { get => _brushCursorLeft; set => SetDoubleField(ref _brushCursorLeft, value); }
    public double BrushCursorTop { get => _brushCursorTop; set => SetDoubleField(ref _brushCursorTop, value); }
    public double BrushCursorDiameter { get => _brushCursorDiameter; set => SetDoubleField(ref _brushCursorDiameter, value); }

    /// <summary>
    /// Each reset goes through its public setter, so only properties that actually change raise
    /// events, and dependent properties such as the button label and the Has...Image flags are
    /// announced too. Mode, brush size and IsActive are deliberately left untouched.
    /// </summary>
    public void Clear()
    {
        HasSelection = false;
        HasSourceSelection = false;
        CanSelectSourceRegion = false;
        CanClearSourceSelection = false;
        CanApplyRepair = false;
        IsSourceRegionSelectionActive = false;
        IsPreviewPending = false;
        PreviewStatusMessage = string.Empty;
        PreviewImage = null;
        TargetSelectionOverlayImage = null;
        SelectionLeft = 0;
        SelectionTop = 0;
        SelectionWidth = 0;
        SelectionHeight = 0;
        SelectionRight = 0;
        SelectionBottom = 0;
        OutsideRightWidth = 0;
        OutsideBottomHeight = 0;
        ActionBarLeft = 0;
        ActionBarTop = 0;
        SourceSelectionLeft = 0;
        SourceSelectionTop = 0;
        SourceSelectionWidth = 0;
        SourceSelectionHeight = 0;
        SourceSelectionRight = 0;
        SourceSelectionBottom = 0;
        SelectionHandles = Array.Empty<AnnotationSelectionHandle>();
        ShowBrushCursorOverlay = false;
        BrushCursorLeft = 0;
        BrushCursorTop = 0;
        BrushCursorDiameter = 0;
    }

    /// <summary>
    /// Treats values within 0.001 as equal. With a field of 10.0, assigning 10.0005 gives a
    /// difference of 0.0005, so the field keeps 10.0 and returns false. Assigning 10.002 is stored
    /// and raises the event. NaN is never less than 0.001, so assigning NaN always stores it and
    /// notifies.
    /// </summary>
    private bool SetDoubleField(ref double field, double value, [CallerMemberName] string? propertyName = null)
    {
        if (Math.Abs(field - value) < 0.001)
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Uses the type's default equality. The returned bool tells setters whether to go on and
    /// announce dependent properties.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Does nothing when nobody is subscribed. A call with no argument takes the name of the
        // calling member, so the bare call in the PreviewImage setter raises "PreviewImage".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
