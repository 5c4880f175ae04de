namespace Dallario;

/// <summary>
/// Capture surface the control window shows; Image is the default (0) and matches the toggle
/// checked in the XAML.
/// </summary>
internal enum ControlCaptureMode
{
    Image = 0,
    Video
}
