/*
 * Names the commands a launch can deliver to the editor and lists the editor operations the launch
 * workflow controller can call. These cover window restore, activation, hiding and close, and
 * opening a still file. They also cover capture and motion handoffs, the interaction lock UI,
 * restoring the persisted session, and asynchronous status requests, sign-in and logout.
 */
using System.Windows;
using Dallario.Models;

namespace Dallario;

internal enum EditorLaunchCommandKind
{
    RestoreAndActivate,
    CaptureHandoff,
    MotionHandoff,
    HideForCapture,
    CaptureCanceled,
    CaptureFailed,
    HotkeyStatus,
    AuthStatus,
    LicenseStatus,
    AccessStatus,
    Shutdown,
    PrepareWarmStart,
    OpenStillImageFile
}

internal interface IEditorLaunchWorkflowControllerHost
{
    void RestoreFromCaptureBridge();
    void ActivateEditorWindow();
    void HideForCaptureBridge();
    void RequestClose();
    void OpenStillImageFromPath(string path);
    void HandleIncomingCapture(CaptureHandoffDescriptor descriptor);
    /// <summary>
    /// Returns a Task, unlike the void still-capture handoff, so callers can await motion intake.
    /// </summary>
    Task HandleIncomingMotionSessionAsync(MotionCaptureHandoffDescriptor descriptor);
    void ApplyWorkflowStatus(WorkflowStatus status);
    /// <summary>
    /// Blocking and overlay display are passed as separate flags.
    /// </summary>
    void ApplyInteractionLockUi(bool isBlocked, bool showOverlay);
    void SchedulePersistedStillSessionRestore();
    Task RequestHotkeyStatusAsync();
    Task RequestAuthStatusAsync();
    Task RequestLicenseStatusAsync();
    Task RequestAccessStatusAsync();
    Task StartSignInAsync();
    Task LogoutAsync();
}
