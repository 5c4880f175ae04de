/*
 * Runs two capture sequences that hide the caller's UI, wait, and take a snapshot through
 * delegates the caller supplies. The region flow hides the UI first, then asks for a selection and
 * counts down while hidden. The hidden flow counts down while the UI is still visible and hides it
 * just before capturing. Request validation happens before any UI change, and a failed check
 * throws to the caller. Every later exception becomes a Failure result, and RestoreUi runs in a
 * finally block whenever HideUi has returned.
 */
using System.Windows;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Owns the shared sequencing for hidden-window and region-selection captures.
/// </summary>
public sealed class CaptureWorkflowService
{
    /// <summary>
    /// Every wait in both workflows goes through this delegate, including each one-second countdown
    /// tick and the hide and post-selection pauses, so replacing it changes all timing together.
    /// </summary>
    private readonly Func<TimeSpan, Task> _delayAsync;

    public CaptureWorkflowService(Func<TimeSpan, Task>? delayAsync = null)
    {
        _delayAsync = delayAsync ?? Task.Delay;
    }

    public async Task<CaptureWorkflowResult> RunRegionCaptureAsync(RegionCaptureWorkflowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);

        // This flag is set only after HideUi returns, so if ReportStatus or HideUi throws, the
        // finally block does not call RestoreUi on a UI that was never hidden.
        var uiHidden = false;
        try
        {
            RunLog.Info("CaptureWorkflowService", $"{request.OperationLabel}: workflow started.");
            request.ReportStatus(request.OpeningStatusMessage);
            request.HideUi();
            uiHidden = true;

            // HideDelayMs defaults to 120 ms and gives the UI time to disappear before the
            // selection step starts.
            await _delayAsync(TimeSpan.FromMilliseconds(request.HideDelayMs));

            var selection = await request.AcquireSelectionAsync();
            // An unconfirmed selection ends the run as Canceled without capturing, but the finally
            // block still restores the UI.
            if (!selection.Confirmed)
            {
                RunLog.Info("CaptureWorkflowService", $"{request.OperationLabel}: workflow canceled before capture.");
                return CaptureWorkflowResult.Canceled();
            }

            // The countdown runs after the selection while the UI stays hidden. A negative
            // DelaySeconds throws here, inside the try block, so it comes back as a Failure result
            // after the UI has already been hidden.
            await ApplyDelayAsync(request.DelaySeconds, request.FormatCountdownStatus, request.ReportStatus);
            await _delayAsync(TimeSpan.FromMilliseconds(request.PostSelectionDelayMs));

            // The snapshot is taken for exactly the region the selection step returned.
            var snapshot = request.CaptureSnapshot(selection.Region);
            RunLog.Info("CaptureWorkflowService", $"{request.OperationLabel}: workflow completed successfully.");
            return CaptureWorkflowResult.Success(snapshot);
        }
        catch (Exception ex)
        {
            // Exceptions from any delegate or delay are logged and wrapped rather than rethrown,
            // so callers must check the result instead of catching.
            RunLog.Error("CaptureWorkflowService", $"{request.OperationLabel}: workflow failed.", ex);
            return CaptureWorkflowResult.Failure(ex);
        }
        finally
        {
            if (uiHidden)
            {
                request.RestoreUi();
            }
        }
    }

    public async Task<CaptureWorkflowResult> RunHiddenCaptureAsync(HiddenCaptureWorkflowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);

        var uiHidden = false;
        try
        {
            RunLog.Info("CaptureWorkflowService", $"{request.OperationLabel}: workflow started.");
            // The countdown runs before HideUi, so a negative DelaySeconds fails here while the UI
            // is still visible, and nothing needs restoring.
            await ApplyDelayAsync(request.DelaySeconds, request.FormatCountdownStatus, request.ReportStatus);

            request.ReportStatus(request.CaptureStatusMessage);
            request.HideUi();
            uiHidden = true;

            await _delayAsync(TimeSpan.FromMilliseconds(request.HideDelayMs));

            var snapshot = request.CaptureSnapshot();
            RunLog.Info("CaptureWorkflowService", $"{request.OperationLabel}: workflow completed successfully.");
            return CaptureWorkflowResult.Success(snapshot);
        }
        catch (Exception ex)
        {
            RunLog.Error("CaptureWorkflowService", $"{request.OperationLabel}: workflow failed.", ex);
            return CaptureWorkflowResult.Failure(ex);
        }
        finally
        {
            if (uiHidden)
            {
                request.RestoreUi();
            }
        }
    }

    /// <summary>
    /// The countdown reports once per remaining second, and each report is followed by a one-second
    /// wait. For example, delaySeconds 3 reports the formatted values for 3, 2 and 1 over about
    /// three seconds, while 0 reports nothing and returns at once.
    /// </summary>
    private async Task ApplyDelayAsync(
        int delaySeconds,
        Func<int, string> formatCountdownStatus,
        Action<string> reportStatus)
    {
        if (delaySeconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(delaySeconds), "Delay must not be negative.");
        }

        var remaining = delaySeconds;
        while (remaining > 0)
        {
            reportStatus(formatCountdownStatus(remaining));
            await _delayAsync(TimeSpan.FromSeconds(1));
            remaining--;
        }
    }

    /// <summary>
    /// DelaySeconds is not checked here; ApplyDelayAsync checks it later, inside the workflow's try
    /// block.
    /// </summary>
    private static void ValidateRequest(RegionCaptureWorkflowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.FormatCountdownStatus);
        ArgumentNullException.ThrowIfNull(request.ReportStatus);
        ArgumentNullException.ThrowIfNull(request.HideUi);
        ArgumentNullException.ThrowIfNull(request.RestoreUi);
        ArgumentNullException.ThrowIfNull(request.AcquireSelectionAsync);
        ArgumentNullException.ThrowIfNull(request.CaptureSnapshot);

        if (request.HideDelayMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.HideDelayMs), "Delay must not be negative.");
        }

        if (request.PostSelectionDelayMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.PostSelectionDelayMs), "Delay must not be negative.");
        }
    }

    private static void ValidateRequest(HiddenCaptureWorkflowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.FormatCountdownStatus);
        ArgumentNullException.ThrowIfNull(request.ReportStatus);
        ArgumentNullException.ThrowIfNull(request.HideUi);
        ArgumentNullException.ThrowIfNull(request.RestoreUi);
        ArgumentNullException.ThrowIfNull(request.CaptureSnapshot);

        if (request.HideDelayMs < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.HideDelayMs), "Delay must not be negative.");
        }
    }
}

/// <summary>
/// Carries the delegates and settings for one region capture. HideDelayMs and PostSelectionDelayMs
/// are in milliseconds, default to 120 and 80, and must not be negative.
/// </summary>
public sealed class RegionCaptureWorkflowRequest
{
    public required string OperationLabel { get; init; }
    public required int DelaySeconds { get; init; }
    public required string OpeningStatusMessage { get; init; }
    public required Func<int, string> FormatCountdownStatus { get; init; }
    public required Action<string> ReportStatus { get; init; }
    public required Action HideUi { get; init; }
    public required Action RestoreUi { get; init; }
    public required Func<Task<RegionSelectionResult>> AcquireSelectionAsync { get; init; }
    public required Func<Int32Rect, CaptureSnapshot> CaptureSnapshot { get; init; }
    public int HideDelayMs { get; init; } = 120;
    public int PostSelectionDelayMs { get; init; } = 80;
}

public sealed class HiddenCaptureWorkflowRequest
{
    public required string OperationLabel { get; init; }
    public required int DelaySeconds { get; init; }
    public required string CaptureStatusMessage { get; init; }
    public required Func<int, string> FormatCountdownStatus { get; init; }
    public required Action<string> ReportStatus { get; init; }
    public required Action HideUi { get; init; }
    public required Action RestoreUi { get; init; }
    public required Func<CaptureSnapshot> CaptureSnapshot { get; init; }
    public int HideDelayMs { get; init; } = 120;
}

/// <summary>
/// Region is used only when Confirmed is true.
/// </summary>
public readonly record struct RegionSelectionResult(bool Confirmed, Int32Rect Region);

/// <summary>
/// Instances can only be made through the three factories, so a result holds a snapshot, a cancel
/// flag or an exception. Succeeded is derived from Snapshot, and the canceled and failed cases are
/// told apart by WasCanceled and Exception.
/// </summary>
public sealed class CaptureWorkflowResult
{
    private CaptureWorkflowResult(CaptureSnapshot? snapshot, bool wasCanceled, Exception? exception)
    {
        Snapshot = snapshot;
        WasCanceled = wasCanceled;
        Exception = exception;
    }

    public CaptureSnapshot? Snapshot { get; }
    public bool WasCanceled { get; }
    public Exception? Exception { get; }
    public bool Succeeded => Snapshot is not null;

    public static CaptureWorkflowResult Success(CaptureSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new CaptureWorkflowResult(snapshot, false, null);
    }

    public static CaptureWorkflowResult Canceled()
    {
        return new CaptureWorkflowResult(null, true, null);
    }

    public static CaptureWorkflowResult Failure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return new CaptureWorkflowResult(null, false, exception);
    }
}
