/*
 * Checks a selected screen region against a motion-capture profile and runs one recording, with
 * all editor, control and UI messaging passed in as callbacks. ValidateStart resolves the profile
 * and returns it whether or not the region fits, adding a message only when the region is over
 * budget. HandleOversizedRegionFailureAsync reports a rejected start, and ExecuteCaptureAsync
 * awaits the capture and reports its success or failure. Both report in the same order: editor
 * arguments, then the stopped notification, then the user notification. Once the capture is
 * attempted, ExecuteCaptureAsync hands the final cleanup to the reset callback, passing a flag
 * that says whether the control window should be restored.
 */
using Dallario.Models;
using Dallario.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Dallario;

internal sealed class ResidentMotionCaptureExecutionWorkflowService
{
    private readonly MotionCaptureProfileService _motionCaptureProfileService;
    private readonly MotionCaptureValidationService _motionCaptureValidationService;
    private readonly ResidentMotionBridgeService _motionBridgeService;
    /// <summary>
    /// Optional; when null, crashes during recording are still reported through the callbacks but
    /// are not logged.
    /// </summary>
    private readonly Action<string, Exception>? _logError;

    public ResidentMotionCaptureExecutionWorkflowService(
        MotionCaptureProfileService motionCaptureProfileService,
        MotionCaptureValidationService motionCaptureValidationService,
        ResidentMotionBridgeService motionBridgeService,
        Action<string, Exception>? logError = null)
    {
        _motionCaptureProfileService = motionCaptureProfileService ?? throw new ArgumentNullException(nameof(motionCaptureProfileService));
        _motionCaptureValidationService = motionCaptureValidationService ?? throw new ArgumentNullException(nameof(motionCaptureValidationService));
        _motionBridgeService = motionBridgeService ?? throw new ArgumentNullException(nameof(motionBridgeService));
        _logError = logError;
    }

    /// <summary>
    /// The profile key goes to Resolve unchanged, so the profile service decides what a null key
    /// maps to. The returned profile is later used to start the recording, so callers take it from
    /// this result rather than resolving it again.
    /// </summary>
    public ResidentMotionCaptureValidationResult ValidateStart(Int32Rect region, string? profileKey)
    {
        var profile = _motionCaptureProfileService.Resolve(profileKey);
        if (_motionCaptureValidationService.ExceedsRegionBudget(region, profile))
        {
            return new ResidentMotionCaptureValidationResult(
                false,
                profile,
                _motionCaptureValidationService.CreateOversizedRegionMessage(region, profile));
        }

        // A passing result carries a null message, so callers read FailureMessage only after
        // checking CanStart.
        return new ResidentMotionCaptureValidationResult(true, profile, null);
    }

    /// <summary>
    /// Passes true for the oversized flag of the failure notification, while the failure paths in
    /// ExecuteCaptureAsync pass false. This lets the notification tell a rejected region apart from
    /// a recording error.
    /// </summary>
    public async Task HandleOversizedRegionFailureAsync(
        string failureMessage,
        Func<IReadOnlyList<string>, Task> sendEditorArgsAsync,
        Func<string, string, Task> notifyMotionStoppedAsync,
        Action<string, bool> showFailureNotification)
    {
        // A blank message throws before any callback runs, so a partial failure report is never
        // sent.
        ArgumentException.ThrowIfNullOrWhiteSpace(failureMessage);
        ArgumentNullException.ThrowIfNull(sendEditorArgsAsync);
        ArgumentNullException.ThrowIfNull(notifyMotionStoppedAsync);
        ArgumentNullException.ThrowIfNull(showFailureNotification);

        await sendEditorArgsAsync(["--capture-failed", "Motion capture", failureMessage]);
        await notifyMotionStoppedAsync("failed", failureMessage);
        showFailureNotification(failureMessage, true);
    }

    public async Task ExecuteCaptureAsync(
        Func<Task<LiveMotionCaptureResult>> captureAsync,
        Func<LiveMotionCaptureResult, Task> onSuccessAsync,
        Func<IReadOnlyList<string>, Task> dispatchEditorCaptureArgsAsync,
        Func<string, string, Task> notifyMotionStoppedAsync,
        Action<string, string> showInfo,
        Action<string, bool> showFailureNotification,
        Func<bool, Task> resetMotionCaptureStateAsync)
    {
        ArgumentNullException.ThrowIfNull(captureAsync);
        ArgumentNullException.ThrowIfNull(onSuccessAsync);
        ArgumentNullException.ThrowIfNull(dispatchEditorCaptureArgsAsync);
        ArgumentNullException.ThrowIfNull(notifyMotionStoppedAsync);
        ArgumentNullException.ThrowIfNull(showInfo);
        ArgumentNullException.ThrowIfNull(showFailureNotification);
        ArgumentNullException.ThrowIfNull(resetMotionCaptureStateAsync);

        // Stays true on a failed capture and on any exception, so the reset restores the control
        // window. Only a success that gets past showInfo sets it false. If onSuccessAsync, the
        // stop notification or showInfo throws, the flag is still true and the catch branch
        // reports that exception as a capture failure.
        var shouldRestoreControl = true;
        try
        {
            var result = await captureAsync();
            if (result.Succeeded)
            {
                await onSuccessAsync(result);
                // The stop state text comes from the bridge service's formatting of the completion
                // value, paired with the capture's own message.
                await notifyMotionStoppedAsync(_motionBridgeService.FormatStopState(result.Completion), result.Message);
                showInfo("Dallario Capture", "Motion capture sent to the editor.");
                shouldRestoreControl = false;
            }
            else
            {
                // Uses the same argument shape as an oversized rejection: the failure flag, the
                // operation label, then the message shown to the editor.
                await dispatchEditorCaptureArgsAsync(["--capture-failed", "Motion capture", result.Message]);
                await notifyMotionStoppedAsync("failed", result.Message);
                showFailureNotification(result.Message, false);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged before the editor and the user are told, and its Message
            // becomes the failure text.
            _logError?.Invoke("Motion capture crashed while recording.", ex);
            await dispatchEditorCaptureArgsAsync(["--capture-failed", "Motion capture", ex.Message]);
            await notifyMotionStoppedAsync("failed", ex.Message);
            showFailureNotification(ex.Message, false);
        }
        finally
        {
            // Runs after success, failure or a caught exception. If a callback inside the catch
            // branch throws, the reset still runs and that exception then propagates to the
            // caller.
            await resetMotionCaptureStateAsync(shouldRestoreControl);
        }
    }
}
