namespace Dallario;

/// <summary>
/// Instruction selected by the first launch argument; None stands for unknown or malformed input.
/// </summary>
internal enum ControlWindowLaunchCommandKind
{
    None,
    RestoreAndActivate,
    HideForCapture,
    RestoreAfterCapture,
    MotionStarted,
    MotionProgress,
    MotionStopped,
    AuthStatus,
    LicenseStatus,
    AccessStatus,
    Shutdown,
    PrepareWarmStart
}
