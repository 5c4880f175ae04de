/*
 * Window operations and two read-write flags that ControlWindowShellLifecycleService drives; the
 * implementer stores the flags and carries out each hide, show, placement and log step.
 */
namespace Dallario;

internal interface IControlWindowShellLifecycleHost
{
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
