/*
 * Editor services for guide export: owner window, save dialog, starting folder and built export
 * steps. Afterwards the persisted still session is reset and the history strip and status are
 * refreshed.
 */
using Dallario.Models;
using Microsoft.Win32;

namespace Dallario;

internal interface IEditorGuideWorkflowControllerHost
{
    System.Windows.Window OwnerWindow { get; }
    bool? ShowSaveFileDialog(SaveFileDialog dialog, System.Windows.Window owner);
    string GetInitialSaveDirectory();
    IReadOnlyList<GuideExportStep> BuildGuideExportSteps();
    void ResetPersistedStillCaptureSession();
    void RefreshCaptureHistoryStrip();
    void ApplyWorkflowStatus(WorkflowStatus status);
}
