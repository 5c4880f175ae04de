/*
 * Turns pointer down, move and up events over an image into either a color copy or a pixel
 * measurement. EditorPrecisionInspectorService does the sampling and text formatting. The results
 * are written to the view model's Precision state, and status messages go out through the injected
 * callback. A gesture is armed only when BeginInteraction samples a pixel. UpdatePointer then
 * tracks the drag, and EndInteraction chooses between a copy and a measurement. A finished
 * measurement is frozen, so later hover updates leave its summary alone until a new press or a
 * full reset clears it.
 */
using System.Windows;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed class EditorPrecisionInspectorController
{
    private readonly MainViewModel _viewModel;
    private readonly EditorPrecisionInspectorService _service;
    private readonly Action<string> _copyText;
    private readonly Action<WorkflowStatus> _applyWorkflowStatus;
    private readonly WorkflowStatusService _workflowStatusService;

    /// <summary>
    /// Set only by a BeginInteraction call that sampled a pixel, and cleared on release, on abort
    /// or when the pointer leaves.
    /// </summary>
    private bool _isPointerDown;
    /// <summary>
    /// True while the latest sample during a press lies on a different pixel from the start pixel.
    /// </summary>
    private bool _isMeasurementActive;
    /// <summary>
    /// Start pixel in integer image coordinates, kept for distance math; the view model's
    /// measurement coordinates are offset by half a pixel.
    /// </summary>
    private System.Windows.Point _measurementStartPoint;

    public EditorPrecisionInspectorController(
        MainViewModel viewModel,
        EditorPrecisionInspectorService service,
        Action<string> copyText,
        Action<WorkflowStatus> applyWorkflowStatus,
        WorkflowStatusService workflowStatusService)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _copyText = copyText ?? throw new ArgumentNullException(nameof(copyText));
        _applyWorkflowStatus = applyWorkflowStatus ?? throw new ArgumentNullException(nameof(applyWorkflowStatus));
        _workflowStatusService = workflowStatusService ?? throw new ArgumentNullException(nameof(workflowStatusService));
    }

    public bool IsEnabled => _viewModel.Precision.IsEnabled;

    public void SetEnabled(bool isEnabled)
    {
        // Enabling is ignored when the view model disallows the inspector, but disabling is never
        // blocked.
        if (isEnabled && !_viewModel.CanUsePrecisionInspector)
        {
            return;
        }

        if (_viewModel.Precision.IsEnabled == isEnabled)
        {
            // Disabling when already disabled still clears any leftover gesture and summary.
            if (!isEnabled)
            {
                ClearTransientState();
            }

            return;
        }

        _viewModel.Precision.IsEnabled = isEnabled;
        ClearTransientState();
        // A status message is posted only on enable; disabling changes the state silently.
        if (isEnabled)
        {
            _applyWorkflowStatus(new WorkflowStatus(
                "Inspect",
                "Precision inspector enabled. Click to copy a color or drag to measure in pixels."));
        }
    }

    public bool BeginInteraction(System.Windows.Media.Imaging.BitmapSource? source, System.Windows.Point surfacePoint)
    {
        // Returning false tells the caller the press was not taken, and nothing changes, so a
        // press outside the image keeps any frozen summary.
        if (!IsEnabled || !_service.TrySample(source, surfacePoint, out var sample) || sample is null)
        {
            return false;
        }

        _isPointerDown = true;
        _isMeasurementActive = false;
        _viewModel.Precision.ClearFrozenMeasurementSummary();
        _measurementStartPoint = new System.Windows.Point(sample.X, sample.Y);
        // View model endpoints sit at pixel centers: a press on pixel (10, 4) puts both start and
        // end at (10.5, 4.5), while the stored start point stays (10, 4).
        _viewModel.Precision.MeasurementStartX = sample.X + 0.5;
        _viewModel.Precision.MeasurementStartY = sample.Y + 0.5;
        _viewModel.Precision.MeasurementEndX = sample.X + 0.5;
        _viewModel.Precision.MeasurementEndY = sample.Y + 0.5;
        // The overlay stays hidden until the pointer reaches another pixel.
        _viewModel.Precision.IsMeasurementVisible = false;
        _viewModel.Precision.Summary = _service.FormatHoverSummary(sample);
        return true;
    }

    public void UpdatePointer(System.Windows.Media.Imaging.BitmapSource? source, System.Windows.Point surfacePoint)
    {
        if (!IsEnabled)
        {
            return;
        }

        if (!_service.TrySample(source, surfacePoint, out var sample) || sample is null)
        {
            // Dragging off the image aborts the whole gesture and blanks the summary.
            if (_isPointerDown)
            {
                ClearTransientState();
                return;
            }

            // Hovering off the image blanks the summary unless a frozen measurement should stay
            // visible.
            if (!_viewModel.Precision.HasFrozenMeasurementSummary)
            {
                _viewModel.Precision.Summary = string.Empty;
            }

            return;
        }

        if (_isPointerDown)
        {
            // Moving back onto the start pixel turns the measurement off again, so the summary
            // returns to hover text.
            _isMeasurementActive = sample.X != _measurementStartPoint.X || sample.Y != _measurementStartPoint.Y;
            _viewModel.Precision.MeasurementEndX = sample.X + 0.5;
            _viewModel.Precision.MeasurementEndY = sample.Y + 0.5;
            _viewModel.Precision.IsMeasurementVisible = _isMeasurementActive;
            _viewModel.Precision.Summary = _isMeasurementActive
                ? _service.FormatMeasurementSummary(sample, _measurementStartPoint)
                : _service.FormatHoverSummary(sample);
            return;
        }

        if (_viewModel.Precision.HasFrozenMeasurementSummary)
        {
            return;
        }

        _viewModel.Precision.Summary = _service.FormatHoverSummary(sample);
    }

    public void EndInteraction(System.Windows.Media.Imaging.BitmapSource? source, System.Windows.Point surfacePoint)
    {
        if (!_isPointerDown)
        {
            return;
        }

        // Cleared before sampling so that a release off the image still ends the gesture.
        _isPointerDown = false;
        if (!_service.TrySample(source, surfacePoint, out var sample) || sample is null)
        {
            ClearTransientState();
            return;
        }

        // The choice uses the state left by the last UpdatePointer call, while the reported end
        // point comes from the release sample.
        if (_isMeasurementActive)
        {
            var measurementSummary = _service.FormatMeasurementSummary(sample, _measurementStartPoint);
            _applyWorkflowStatus(new WorkflowStatus(
                "Measured",
                _service.CreateMeasurementStatusMessage(sample, _measurementStartPoint)));
            // Freezing keeps this text on screen through later hovers and makes it available to
            // CopyFrozenMeasurementSummary.
            _viewModel.Precision.FrozenMeasurementSummary = measurementSummary;
            _viewModel.Precision.Summary = measurementSummary;
        }
        else
        {
            // Any exception from the copy callback or the status calls is reported as a failure
            // status instead of escaping the pointer handler.
            try
            {
                _viewModel.Precision.ClearFrozenMeasurementSummary();
                _copyText(sample.HexLabel);
                _applyWorkflowStatus(new WorkflowStatus(
                    "Copied",
                    _service.CreateCopyStatusMessage(sample)));
            }
            catch (Exception exception)
            {
                _applyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Color copy", exception.Message));
            }
        }

        _isMeasurementActive = false;
        _viewModel.Precision.ResetMeasurement();
        // After a copy the frozen summary was cleared, so the summary falls back to hover text for
        // the release pixel; after a measurement it keeps the measured text.
        if (!_viewModel.Precision.HasFrozenMeasurementSummary)
        {
            _viewModel.Precision.Summary = _service.FormatHoverSummary(sample);
        }
    }

    public void CopyFrozenMeasurementSummary()
    {
        // Does nothing unless a measurement has been frozen.
        if (string.IsNullOrWhiteSpace(_viewModel.Precision.FrozenMeasurementSummary))
        {
            return;
        }

        try
        {
            _copyText(_viewModel.Precision.FrozenMeasurementSummary);
            _applyWorkflowStatus(new WorkflowStatus("Copied", _service.CreateMeasurementCopyStatusMessage()));
        }
        catch (Exception exception)
        {
            _applyWorkflowStatus(_workflowStatusService.CreateFailureStatus("Measurement copy", exception.Message));
        }
    }

    public void HandlePointerLeave()
    {
        // Leaving during a press abandons the gesture; otherwise the overlay resets but a frozen
        // summary stays visible.
        if (_isPointerDown)
        {
            ClearTransientState();
            return;
        }

        _viewModel.Precision.ResetMeasurement();
        if (!_viewModel.Precision.HasFrozenMeasurementSummary)
        {
            _viewModel.Precision.Summary = string.Empty;
        }
    }

    /// <summary>
    /// Full reset used by toggling and aborted gestures; unlike HandlePointerLeave, it also drops
    /// the frozen summary.
    /// </summary>
    public void ClearTransientState()
    {
        _isPointerDown = false;
        _isMeasurementActive = false;
        _viewModel.Precision.ResetMeasurement();
        _viewModel.Precision.ClearFrozenMeasurementSummary();
        _viewModel.Precision.Summary = string.Empty;
    }
}
