using System.Windows;

namespace Dallario;

internal interface IControlStillCaptureProfileControllerHost
{
    /// <summary>
    /// Read-only here, so a still-capture profile controller can only check whether motion
    /// recording blocks it.
    /// </summary>
    bool IsMotionRecording { get; }

    /// <summary>
    /// Settable so the controller can mark a capture request as running and clear it again
    /// afterwards.
    /// </summary>
    bool IsCaptureRequestInProgress { get; set; }

    int SelectedDelaySeconds { get; }

    void OpenCaptureProfilesMenu(System.Windows.Controls.ContextMenu menu);

    ControlStillCaptureProfileDialogResult ShowStillCaptureProfileDialog(ControlStillCaptureProfileDialogSeed dialogSeed);

    bool ConfirmDeleteStillCaptureProfile(Dallario.Models.StillCaptureProfile profile);

    void SetStatusText(string statusText);
}

internal interface IControlWindowShellLifecycleHost
{
    /// <summary>
    /// Settable by the lifecycle controller, which records whether warm-start preparation has
    /// already run.
    /// </summary>
    bool IsWarmStartPrepared { get; set; }

    bool IsHiddenForCapture { get; set; }

    bool IsWindowVisible { get; }

    void HideWindow();

    void ShowNormalWindow();

    void EnsureVisiblePlacement();

    void EnsureForegroundActivation();

    void ApplyWarmStartPreparedPresentation();

    void ApplyWarmStartVisiblePresentation();

    void RefreshRepeatableCaptureUi();

    void LogWarmStartPreparationCompleted();

    void LogWarmStartActivationReused();
}
