using System.Threading;
using Dallario.Models;

namespace Dallario;

/// <summary>
/// Coordinates resident capture admission so overlapping activation requests cannot start
/// multiple capture workflows at once.
/// </summary>
public sealed class ResidentCaptureGateService
{
    private readonly Action<string>? _logInfo;
    /// <summary>
    /// Holds 1 while a capture owns admission and 0 otherwise; only Interlocked and Volatile touch
    /// it, so callers on any thread see one value.
    /// </summary>
    private int _captureInProgress;

    /// <summary>
    /// Initializes capture admission coordination.
    /// </summary>
    /// <param name="logInfo">Optional informational log sink.</param>
    public ResidentCaptureGateService(Action<string>? logInfo = null)
    {
        _logInfo = logInfo;
    }

    /// <summary>
    /// Gets whether resident capture currently owns the shared snapshot flow.
    /// </summary>
    public bool IsCaptureInProgress => Volatile.Read(ref _captureInProgress) == 1;

    /// <summary>
    /// Attempts to acquire admission for a repeated still-capture request.
    /// </summary>
    /// <param name="mode">Requested still-capture mode.</param>
    /// <returns><c>true</c> when the resident host may start the capture.</returns>
    public bool TryBeginStillCapture(CaptureMode mode)
    {
        return TryBegin($"Ignored {mode} request because a capture is already in progress.");
    }

    /// <summary>
    /// Attempts to acquire admission for a live-motion request.
    /// </summary>
    /// <returns><c>true</c> when the resident host may start motion capture.</returns>
    public bool TryBeginMotionCapture()
    {
        return TryBegin("Ignored motion-capture request because another capture is already in progress.");
    }

    /// <summary>
    /// Releases admission after a capture attempt finishes.
    /// </summary>
    public void Complete()
    {
        // Every successful TryBegin must be paired with this call, or later captures are refused
        // until the process restarts.
        Interlocked.Exchange(ref _captureInProgress, 0);
    }

    private bool TryBegin(string logMessage)
    {
        // The swap both claims and tests in one atomic step, so two simultaneous requests cannot
        // both see 0 and both start.
        if (Interlocked.Exchange(ref _captureInProgress, 1) == 1)
        {
            _logInfo?.Invoke(logMessage);
            // A refused request leaves the flag at 1, so the running capture keeps ownership and
            // this caller must not call Complete.
            return false;
        }

        return true;
    }
}
