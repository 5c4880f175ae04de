/*
 * Stores the precision inspector's enabled flag, its summary texts and a measurement line given by
 * start and end coordinates, raising PropertyChanged on change. Summaries go through SetField and
 * also announce their Has flags. The coordinates go through SetDoubleField, which ignores changes
 * below a tolerance. ResetMeasurement hides the line and zeroes it but leaves
 * FrozenMeasurementSummary alone, which is cleared only by ClearFrozenMeasurementSummary or by
 * assignment.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dallario.ViewModels;

/// <summary>
/// Holds precision inspector state (summary, measurement) for the capture editor.
/// </summary>
public sealed class EditorPrecisionInspectorViewModel : INotifyPropertyChanged
{
    private string _summary = string.Empty;
    private string _frozenMeasurementSummary = string.Empty;
    private bool _isEnabled;
    private bool _isMeasurementVisible;
    private double _measurementStartX;
    private double _measurementStartY;
    private double _measurementEndX;
    private double _measurementEndY;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetField(ref _isEnabled, value);
    }

    public string Summary
    {
        get => _summary;
        set
        {
            if (SetField(ref _summary, value))
                OnPropertyChanged(nameof(HasSummary));
        }
    }

    public bool HasSummary => !string.IsNullOrWhiteSpace(_summary);

    public string FrozenMeasurementSummary
    {
        get => _frozenMeasurementSummary;
        set
        {
            if (SetField(ref _frozenMeasurementSummary, value))
                OnPropertyChanged(nameof(HasFrozenMeasurementSummary));
        }
    }

    public bool HasFrozenMeasurementSummary => !string.IsNullOrWhiteSpace(_frozenMeasurementSummary);

    public bool IsMeasurementVisible
    {
        get => _isMeasurementVisible;
        set => SetField(ref _isMeasurementVisible, value);
    }

    public double MeasurementStartX
    {
        get => _measurementStartX;
        set => SetDoubleField(ref _measurementStartX, value);
    }

    public double MeasurementStartY
    {
        get => _measurementStartY;
        set => SetDoubleField(ref _measurementStartY, value);
    }

    public double MeasurementEndX
    {
        get => _measurementEndX;
        set => SetDoubleField(ref _measurementEndX, value);
    }

    public double MeasurementEndY
    {
        get => _measurementEndY;
        set => SetDoubleField(ref _measurementEndY, value);
    }

    public void ResetMeasurement()
    {
        // Hides the line before zeroing the points, so listeners see it hidden while the
        // coordinates move to the origin. Coordinates already within 0.001 of zero raise nothing.
        IsMeasurementVisible = false;
        MeasurementStartX = 0;
        MeasurementStartY = 0;
        MeasurementEndX = 0;
        MeasurementEndY = 0;
    }

    public void ClearFrozenMeasurementSummary() => FrozenMeasurementSummary = string.Empty;

    /// <summary>
    /// Treats values closer than 0.001 as equal and keeps the old one. Moving from 10.0 to 10.0005
    /// raises nothing and the field stays 10.0, while moving from 10.0 to 10.002 stores the value
    /// and notifies.
    /// </summary>
    private bool SetDoubleField(
        ref double field,
        double value,
        [CallerMemberName] string? propertyName = null)
    {
        if (Math.Abs(field - value) < 0.001)
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Returns true only on a change, so Summary and FrozenMeasurementSummary announce their Has
    /// flags only then.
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
}
