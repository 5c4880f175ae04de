/*
 * Turns the editor's command-line arguments into one EditorLaunchCommand. The checks run in order:
 * an empty list restores the window, then a motion handoff, then a capture handoff, then a single
 * existing file path, then a switch on the first argument. Trailing arguments at fixed positions
 * fill the optional fields, and anything unrecognized falls back to RestoreAndActivate.
 */
using System.IO;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Only the fields that match Kind are set; the rest stay null.
/// </summary>
internal readonly record struct EditorLaunchCommand(
    EditorLaunchCommandKind Kind,
    CaptureHandoffDescriptor? CaptureDescriptor = null,
    MotionCaptureHandoffDescriptor? MotionDescriptor = null,
    string? OperationLabel = null,
    string? Message = null,
    string? StatusToken = null,
    string? AccountLabel = null,
    string? FilePath = null);

internal sealed class EditorLaunchArgumentService
{
    private readonly CaptureHandoffService _captureHandoffService;

    /// <summary>
    /// A default CaptureHandoffService is created when none is passed in.
    /// </summary>
    public EditorLaunchArgumentService(CaptureHandoffService? captureHandoffService = null)
    {
        _captureHandoffService = captureHandoffService ?? new CaptureHandoffService();
    }

    public EditorLaunchCommand Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        if (args.Count == 0)
        {
            return new EditorLaunchCommand(EditorLaunchCommandKind.RestoreAndActivate);
        }

        // Motion parsing runs first, so an argument list that both parsers accept becomes a motion
        // handoff; a true result with a null descriptor falls through.
        if (_captureHandoffService.TryParseMotionLaunchArguments(args, out var motionDescriptor) && motionDescriptor is not null)
        {
            return new EditorLaunchCommand(EditorLaunchCommandKind.MotionHandoff, MotionDescriptor: motionDescriptor);
        }

        if (_captureHandoffService.TryParseLaunchArguments(args, out var handoffDescriptor) && handoffDescriptor is not null)
        {
            return new EditorLaunchCommand(EditorLaunchCommandKind.CaptureHandoff, CaptureDescriptor: handoffDescriptor);
        }

        // Excluding leading "--" stops a flag from ever being opened as a file; a path that does
        // not exist reaches the switch below and ends as RestoreAndActivate.
        if (args.Count == 1 &&
            !string.IsNullOrWhiteSpace(args[0]) &&
            !args[0].StartsWith("--", StringComparison.Ordinal) &&
            File.Exists(args[0]))
        {
            return new EditorLaunchCommand(EditorLaunchCommandKind.OpenStillImageFile, FilePath: args[0]);
        }

        // Flags match exactly and case-sensitively, and extra arguments are ignored. Example:
        // ["--capture-failed"] yields OperationLabel "Capture" with the default message, while
        // ["--auth-status", "ok"] yields StatusToken "ok" and a null AccountLabel.
        return args[0] switch
        {
            "--hide-for-capture" => new EditorLaunchCommand(EditorLaunchCommandKind.HideForCapture),
            "--capture-canceled" => new EditorLaunchCommand(EditorLaunchCommandKind.CaptureCanceled),
            "--capture-failed" => new EditorLaunchCommand(
                EditorLaunchCommandKind.CaptureFailed,
                OperationLabel: args.Count > 1 ? args[1] : "Capture",
                Message: args.Count > 2 ? args[2] : "Unknown capture failure."),
            "--hotkey-status" => new EditorLaunchCommand(
                EditorLaunchCommandKind.HotkeyStatus,
                StatusToken: args.Count > 1 ? args[1] : "unknown",
                Message: args.Count > 2 ? args[2] : "The capture host reported that the configured hotkey is unavailable."),
            "--auth-status" => new EditorLaunchCommand(
                EditorLaunchCommandKind.AuthStatus,
                StatusToken: args.Count > 1 ? args[1] : "unknown",
                AccountLabel: args.Count > 2 ? args[2] : null,
                Message: args.Count > 3 ? args[3] : "The capture host reported that auth status is unavailable."),
            "--license-status" => new EditorLaunchCommand(
                EditorLaunchCommandKind.LicenseStatus,
                StatusToken: args.Count > 1 ? args[1] : "unknown",
                Message: args.Count > 2 ? args[2] : null),
            "--access-status" => new EditorLaunchCommand(
                EditorLaunchCommandKind.AccessStatus,
                StatusToken: args.Count > 1 ? args[1] : "unknown",
                Message: args.Count > 2 ? args[2] : null),
            "--shutdown" => new EditorLaunchCommand(EditorLaunchCommandKind.Shutdown),
            "--prepare-launch" => new EditorLaunchCommand(EditorLaunchCommandKind.PrepareWarmStart),
            _ => new EditorLaunchCommand(EditorLaunchCommandKind.RestoreAndActivate)
        };
    }
}
