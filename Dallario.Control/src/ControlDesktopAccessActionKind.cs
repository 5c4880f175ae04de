namespace Dallario;

/// <summary>
/// Request(s) the sign-in button sends to the capture host.
/// </summary>
internal enum ControlDesktopAccessActionKind
{
    None,
    StartSignIn,
    Logout,
    LogoutThenStartSignIn
}
