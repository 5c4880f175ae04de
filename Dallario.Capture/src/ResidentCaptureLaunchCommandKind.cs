namespace Dallario;

/// <summary>
/// Kinds of commands handed to the resident process; None is the default for an unset command.
/// </summary>
internal enum ResidentCaptureLaunchCommandKind
{
    None,
    Capture,
    CapturePreviousRegion,
    RepeatLastStillCapture,
    StartMotion,
    StopMotion,
    ReloadHotkey,
    ReportHotkeyStatus,
    StartSignIn,
    Logout,
    ReportAuthStatus,
    ReportLicenseStatus,
    ReportAccessStatus,
    Shutdown
}
