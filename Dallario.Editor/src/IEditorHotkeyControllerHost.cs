/*
 * Editor services for the hotkey controller: opening and closing the hotkey editor, focusing the
 * recorder, status, and an asynchronous hotkey reload.
 */
using Dallario.Models;

namespace Dallario;

internal interface IEditorHotkeyControllerHost
{
    void CloseMoreSurface();
    void OpenHotkeyEditor();
    void CloseHotkeyEditor();
    void FocusHotkeyRecorder();
    void ApplyWorkflowStatus(WorkflowStatus status);

    Task ReloadHotkeyAsync();
}
