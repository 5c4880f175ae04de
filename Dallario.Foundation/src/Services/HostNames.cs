/*
 * Holds the executable, named-pipe and single-instance names for the Capture, Editor and Control
 * processes as constants. It also derives scoped variants of the pipe and singleton names, so
 * several independent sets of instances can run side by side under different scope tokens.
 */
namespace Dallario.Services;

/// <summary>
/// Shared app identities for single-instance startup and IPC routing.
/// </summary>
public static class HostNames
{
    public const string CaptureExecutableName = "Dallario.Capture.exe";
    public const string CapturePipeName = "Dallario.Capture.Pipe";
    public const string CaptureSingletonName = "Dallario.Capture.Singleton";
    public const string EditorExecutableName = "Dallario.Editor.exe";
    public const string EditorPipeName = "Dallario.Editor.Pipe";
    public const string EditorSingletonName = "Dallario.Editor.Singleton";
    public const string ControlExecutableName = "Dallario.Control.exe";
    public const string ControlPipeName = "Dallario.Control.Pipe";
    public const string ControlSingletonName = "Dallario.Control.Singleton";

    /// <summary>
    /// A scope token of "default", in any letter case, returns the base name unchanged. Any other
    /// token is appended after a dot: "Dallario.Capture.Pipe" with "test" becomes
    /// "Dallario.Capture.Pipe.test". A null, empty or whitespace argument throws.
    /// </summary>
    public static string CreateScopedPipeName(string basePipeName, string scopeToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(basePipeName);
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeToken);

        return string.Equals(scopeToken, "default", StringComparison.OrdinalIgnoreCase)
            ? basePipeName
            : $"{basePipeName}.{scopeToken}";
    }

    /// <summary>
    /// Uses the same rule as CreateScopedPipeName, so a pipe name and a singleton name derived from
    /// the same token stay paired.
    /// </summary>
    public static string CreateScopedSingletonName(string baseSingletonName, string scopeToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseSingletonName);
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeToken);

        return string.Equals(scopeToken, "default", StringComparison.OrdinalIgnoreCase)
            ? baseSingletonName
            : $"{baseSingletonName}.{scopeToken}";
    }
}
