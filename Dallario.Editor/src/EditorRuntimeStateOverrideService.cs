/*
 * Reads optional directory overrides for six kinds of editor state from environment variables and
 * gathers them into a record with init-only properties. Resolve reads every variable on each call
 * and turns each set value into an absolute path. Unset or whitespace-only values become null.
 * HasAnyOverride tells callers whether any redirection is in effect.
 */
namespace Dallario;

internal sealed record EditorRuntimeStateOverrides
{
    public string? HotkeySettingsDirectoryOverride { get; init; }

    public string? StillSessionDirectoryOverride { get; init; }

    public string? CustomAnnotationStyleDirectoryOverride { get; init; }

    public string? EditorWindowPlacementDirectoryOverride { get; init; }

    public string? RecentWorkspaceDirectoryOverride { get; init; }

    public string? CaptureReviewCheckpointPreferenceDirectoryOverride { get; init; }

    /// <summary>
    /// Whitespace is tested as well, so a record built by hand with a blank value still reports no
    /// override.
    /// </summary>
    public bool HasAnyOverride =>
        !string.IsNullOrWhiteSpace(HotkeySettingsDirectoryOverride) ||
        !string.IsNullOrWhiteSpace(StillSessionDirectoryOverride) ||
        !string.IsNullOrWhiteSpace(CustomAnnotationStyleDirectoryOverride) ||
        !string.IsNullOrWhiteSpace(EditorWindowPlacementDirectoryOverride) ||
        !string.IsNullOrWhiteSpace(RecentWorkspaceDirectoryOverride) ||
        !string.IsNullOrWhiteSpace(CaptureReviewCheckpointPreferenceDirectoryOverride);
}

internal sealed class EditorRuntimeStateOverrideService
{
    internal const string HotkeySettingsDirectoryEnvironmentVariable = "DALLARIO_EDITOR_HOTKEY_SETTINGS_DIRECTORY";
    internal const string StillSessionDirectoryEnvironmentVariable = "DALLARIO_EDITOR_STILL_SESSION_DIRECTORY";
    internal const string CustomAnnotationStyleDirectoryEnvironmentVariable = "DALLARIO_EDITOR_CUSTOM_STYLE_DIRECTORY";
    internal const string EditorWindowPlacementDirectoryEnvironmentVariable = "DALLARIO_EDITOR_WINDOW_PLACEMENT_DIRECTORY";
    internal const string RecentWorkspaceDirectoryEnvironmentVariable = "DALLARIO_EDITOR_RECENT_WORKSPACE_DIRECTORY";
    internal const string CaptureReviewCheckpointPreferenceDirectoryEnvironmentVariable = "DALLARIO_EDITOR_CAPTURE_REVIEW_CHECKPOINT_DIRECTORY";

    /// <summary>
    /// Each call reads the environment anew; nothing is cached between calls.
    /// </summary>
    public EditorRuntimeStateOverrides Resolve()
    {
        return new EditorRuntimeStateOverrides
        {
            HotkeySettingsDirectoryOverride = ResolveDirectoryOverride(HotkeySettingsDirectoryEnvironmentVariable),
            StillSessionDirectoryOverride = ResolveDirectoryOverride(StillSessionDirectoryEnvironmentVariable),
            CustomAnnotationStyleDirectoryOverride = ResolveDirectoryOverride(CustomAnnotationStyleDirectoryEnvironmentVariable),
            EditorWindowPlacementDirectoryOverride = ResolveDirectoryOverride(EditorWindowPlacementDirectoryEnvironmentVariable),
            RecentWorkspaceDirectoryOverride = ResolveDirectoryOverride(RecentWorkspaceDirectoryEnvironmentVariable),
            CaptureReviewCheckpointPreferenceDirectoryOverride = ResolveDirectoryOverride(CaptureReviewCheckpointPreferenceDirectoryEnvironmentVariable)
        };
    }

    /// <summary>
    /// Relative values resolve against the process's current directory through Path.GetFullPath;
    /// the directory is neither created nor checked for existence here.
    /// </summary>
    private static string? ResolveDirectoryOverride(string environmentVariableName)
    {
        var value = Environment.GetEnvironmentVariable(environmentVariableName);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return Path.GetFullPath(value);
    }
}
