/*
 * Declares two contracts for structure helpers. The controller host exposes the current still
 * capture or active motion session and takes status. The viewport host previews, invokes and
 * clears helpers at a point with the held modifier keys.
 */
using Dallario.Models;

namespace Dallario;

internal interface IEditorStructureInteractionControllerHost
{
    CaptureSnapshot? CurrentStillCapture { get; }
    MotionCaptureSession? ActiveMotionSession { get; }
    void ApplyWorkflowStatus(WorkflowStatus status);
}

internal interface IEditorViewportStructureInteractionHost
{
    void UpdateStructureHelperPreview(System.Windows.Point point, System.Windows.Input.ModifierKeys modifiers);
    /// <summary>
    /// Returns whether a helper was invoked at that point.
    /// </summary>
    bool TryInvokeStructureHelper(System.Windows.Point point, System.Windows.Input.ModifierKeys modifiers);
    void ClearStructureHelperPreview();
    void ClearStructureHelperSelection();
}
