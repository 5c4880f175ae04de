/*
 * Editor services for the desktop settings controller: the settings dialog, closing the More
 * surface, capture preview preparation and status.
 */
using Dallario.Models;

namespace Dallario;

internal interface IEditorDesktopSettingsControllerHost
{
    void CloseMoreSurface();
    bool? ShowDesktopSettingsDialog();
    void PrepareForCapturePreviewCheckpointActivation();
    void ApplyWorkflowStatus(WorkflowStatus status);
}
