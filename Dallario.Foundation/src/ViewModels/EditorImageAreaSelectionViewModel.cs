/*
 * Holds the bindable state of an image-area selection on the editor surface, laid out like the
 * crop model but with a flag for whether the selected area can be copied instead of applied. It
 * records the active and selected flags, the region's edges and size, two outside extents, the
 * action bar position and the resize handles, all written by other code, and nothing here keeps
 * them consistent with one another. Setters route through SetField or SetDoubleField, which ignore
 * unchanged values and raise PropertyChanged with the property's own name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Dallario.Models;

namespace Dallario.ViewModels;

public sealed class EditorImageAreaSelectionViewModel : INotifyPropertyChanged, IEditorSurfaceSelectionViewModel
{
    private bool _isActive;
        private bool _hasSelection;
        private bool _canCopySelection;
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
        /// <summary>
        /// Initialised to the cached empty array, so readers see an empty handle list rather than
        /// null.
        /// </summary>
        private IReadOnlyList<AnnotationSelectionHandle> _selectionHandles = Array.Empty<AnnotationSelectionHandle>();

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsActive { get => _isActive; set => SetField(ref _isActive, value); }
    public bool HasSelection { get => _hasSelection; set => SetField(ref _hasSelection, value); }
        public bool CanCopySelection { get => _canCopySelection; set => SetField(ref _canCopySelection, value); }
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
        public IReadOnlyList<AnnotationSelectionHandle> SelectionHandles
        {
            get => _selectionHandles;
            // Assigning null stores the empty array instead; a different array with equal contents
            // still counts as a change, because arrays compare by reference.
            set => SetField(ref _selectionHandles, value ?? Array.Empty<AnnotationSelectionHandle>());
        }

    /// <summary>
    /// Empties the selection and turns off copying but keeps IsActive, so the selection tool stays
    /// active; repeating Clear raises nothing, since every value is already zero or the same cached
    /// array.
    /// </summary>
    public void Clear()
    {
        HasSelection = false;
        CanCopySelection = false;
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
            SelectionHandles = Array.Empty<AnnotationSelectionHandle>();
    }

        private bool SetDoubleField(ref double field, double value, [CallerMemberName] string? propertyName = null)
    {
        // A difference below 0.001 is treated as equal, e.g. 48.0 then 48.0005 leaves 48.0 and
        // raises no event; the return value reports whether the field changed.
        if (Math.Abs(field - value) < 0.001d)
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Bools compare by value and arrays by reference under the default comparer, which decides
        // whether a notification fires.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
