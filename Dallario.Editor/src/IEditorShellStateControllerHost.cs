/*
 * Editor services for the shell state controller: the active motion session with its trim range
 * and trimmed flag, viewport refresh, guide builder close and selection sync, status and compare
 * mode.
 */
using Dallario.Models;

namespace Dallario;

internal interface IEditorShellStateControllerHost
{
    MotionCaptureSession? ActiveMotionSession { get; }
    MotionTrimRange GetActiveMotionTrimRange();
    bool IsActiveMotionTrimmed();
    void ScheduleCaptureViewportRefresh();
    void CloseGuideBuilderWindow(bool suppressStatus);
    void SyncGuideBuilderSelectionIfOpen();
    void ApplyWorkflowStatus(WorkflowStatus status);
    void SetCompareMode(bool enabled);
}
