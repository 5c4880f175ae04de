/*
 * Declares what a still-capture profile controller needs from its host: read-only recording state
 * and delay, a settable request-in-progress flag, and hooks for the profiles menu, edit dialog,
 * delete confirmation and status.
 */
using System.Windows;

namespace Dallario;

internal interface IControlStillCaptureProfileControllerHost
{
    bool IsMotionRecording { get; }

    bool IsCaptureRequestInProgress { get; set; }

    int SelectedDelaySeconds { get; }

    void OpenCaptureProfilesMenu(System.Windows.Controls.ContextMenu menu);

    ControlStillCaptureProfileDialogResult ShowStillCaptureProfileDialog(ControlStillCaptureProfileDialogSeed dialogSeed);

    bool ConfirmDeleteStillCaptureProfile(Dallario.Models.StillCaptureProfile profile);

    void SetStatusText(string statusText);
}
