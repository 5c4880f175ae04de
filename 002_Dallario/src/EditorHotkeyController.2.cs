using Dallario.Models;

namespace Dallario;

/// <summary>
/// Ignored leaves recording running, ModifierPending waits for a non-modifier key, and only
/// Recorded carries a usable hotkey.
/// </summary>
internal enum EditorHotkeyRecordingOutcomeKind
{
    Ignored,
    Canceled,
    ModifierPending,
    Unsupported,
    Recorded
}

internal interface IEditorHotkeyControllerHost
{
    void CloseMoreSurface();
    void OpenHotkeyEditor();
    void CloseHotkeyEditor();
    void FocusHotkeyRecorder();
    void ApplyWorkflowStatus(WorkflowStatus status);

    Task ReloadHotkeyAsync();
}
