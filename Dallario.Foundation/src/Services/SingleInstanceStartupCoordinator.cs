/*
 * Decides at startup whether this process should act as the primary instance or hand its arguments
 * to a running one. All IPC, ownership checks and process control come in as delegates.
 * EnsurePrimaryOwnershipAsync escalates in steps: it forwards the arguments with retries, then
 * asks the peer to shut down and waits for ownership, then tries to force-terminate the peer and
 * waits again. It returns true when this process is or becomes primary and false when it should
 * defer.
 */
using Dallario.Models;

namespace Dallario.Services;

public sealed class SingleInstanceStartupCoordinator
{
    private readonly string _hostDisplayName;
    private readonly string _existingPrimaryDisplayName;
    private readonly Func<bool> _isPrimaryInstance;
    private readonly Func<IReadOnlyList<string>, Task<SingleInstanceDispatchResult>> _dispatchToExistingPrimaryAsync;
    private readonly Func<Task<SingleInstanceDispatchResult>> _requestPrimaryShutdownAsync;
    /// <summary>
    /// Waits up to the given timeout and reports whether this process now holds primary ownership.
    /// </summary>
    private readonly Func<TimeSpan, Task<bool>> _waitForPrimaryOwnershipAsync;
    /// <summary>
    /// Optional; the default returns false, so without it the escalation stops before any process
    /// is killed.
    /// </summary>
    private readonly Func<SingleInstanceDispatchResult, Task<bool>> _tryForceTerminateBlockingPrimaryAsync;
    private readonly Action<string> _logInfo;
    private readonly Action<string> _logError;
    /// <summary>
    /// Total number of dispatch attempts, not extra retries: 3 means at most three calls and two
    /// delays.
    /// </summary>
    private readonly int _dispatchRetryCount;
    private readonly TimeSpan _dispatchRetryDelay;

    public SingleInstanceStartupCoordinator(
        string hostDisplayName,
        string existingPrimaryDisplayName,
        Func<bool> isPrimaryInstance,
        Func<IReadOnlyList<string>, Task<SingleInstanceDispatchResult>> dispatchToExistingPrimaryAsync,
        Func<Task<SingleInstanceDispatchResult>> requestPrimaryShutdownAsync,
        Func<TimeSpan, Task<bool>> waitForPrimaryOwnershipAsync,
        Func<SingleInstanceDispatchResult, Task<bool>>? tryForceTerminateBlockingPrimaryAsync,
        Action<string> logInfo,
        Action<string> logError,
        int dispatchRetryCount = 3,
        TimeSpan? dispatchRetryDelay = null)
    {
        if (string.IsNullOrWhiteSpace(hostDisplayName))
        {
            throw new ArgumentException("A host display name is required.", nameof(hostDisplayName));
        }

        if (string.IsNullOrWhiteSpace(existingPrimaryDisplayName))
        {
            throw new ArgumentException("An existing-primary display name is required.", nameof(existingPrimaryDisplayName));
        }

        // A count of zero would skip every dispatch call and report PrimaryUnavailable without
        // contacting the peer.
        if (dispatchRetryCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dispatchRetryCount), dispatchRetryCount, "Retry count must be positive.");
        }

        _hostDisplayName = hostDisplayName;
        _existingPrimaryDisplayName = existingPrimaryDisplayName;
        _isPrimaryInstance = isPrimaryInstance ?? throw new ArgumentNullException(nameof(isPrimaryInstance));
        _dispatchToExistingPrimaryAsync = dispatchToExistingPrimaryAsync ?? throw new ArgumentNullException(nameof(dispatchToExistingPrimaryAsync));
        _requestPrimaryShutdownAsync = requestPrimaryShutdownAsync ?? throw new ArgumentNullException(nameof(requestPrimaryShutdownAsync));
        _waitForPrimaryOwnershipAsync = waitForPrimaryOwnershipAsync ?? throw new ArgumentNullException(nameof(waitForPrimaryOwnershipAsync));
        _tryForceTerminateBlockingPrimaryAsync = tryForceTerminateBlockingPrimaryAsync ?? (static _ => Task.FromResult(false));
        _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
        _logError = logError ?? throw new ArgumentNullException(nameof(logError));
        _dispatchRetryCount = dispatchRetryCount;
        _dispatchRetryDelay = dispatchRetryDelay ?? TimeSpan.FromMilliseconds(200);
    }

    /// <summary>
    /// Returns false when the arguments were accepted by the running primary or when every takeover
    /// step failed; true means this process should continue as primary.
    /// </summary>
    public async Task<bool> EnsurePrimaryOwnershipAsync(IReadOnlyList<string> args, TimeSpan primaryTakeoverTimeout)
    {
        ArgumentNullException.ThrowIfNull(args);

        if (_isPrimaryInstance())
        {
            return true;
        }

        // Only an Accepted status ends the launch here. Any other status leads to a takeover
        // attempt.
        var dispatchResult = await DispatchToExistingPrimaryAsync(args);
        if (dispatchResult.Status == SingleInstanceDispatchStatus.Accepted)
        {
            _logInfo($"Forwarded startup arguments to the {_existingPrimaryDisplayName}.");
            return false;
        }

        _logInfo($"{_hostDisplayName} detected an incompatible or unavailable primary instance. " +
            $"DispatchStatus={dispatchResult.Status}, PeerDeploymentStamp={dispatchResult.PeerDeploymentStamp ?? "<unknown>"}, " +
            $"PeerProtocolVersion={dispatchResult.PeerProtocolVersion?.ToString() ?? "<unknown>"}.");

        // Shutdown is also requested when dispatch ended as PrimaryUnavailable after all retries.
        var shutdownResult = await _requestPrimaryShutdownAsync();
        if (shutdownResult.Status == SingleInstanceDispatchStatus.ShutdownAccepted)
        {
            // The same timeout is used again after a force-terminate, so a launch can wait up to
            // twice this long.
            if (await _waitForPrimaryOwnershipAsync(primaryTakeoverTimeout))
            {
                _logInfo($"{_hostDisplayName} took over primary ownership after peer shutdown.");
                return true;
            }

            _logError($"{_hostDisplayName} timed out while waiting to become primary after requesting peer shutdown.");
        }
        else
        {
            _logError($"{_hostDisplayName} could not request shutdown of the {_existingPrimaryDisplayName} before takeover. DispatchStatus={shutdownResult.Status}.");
        }

        // Reached after a timed-out wait or a refused shutdown request; the original dispatch
        // result is passed so the terminator can see an IncompatiblePeer status.
        if (!await _tryForceTerminateBlockingPrimaryAsync(dispatchResult))
        {
            return false;
        }

        // A successful kill does not by itself grant ownership, so ownership is awaited again.
        if (!await _waitForPrimaryOwnershipAsync(primaryTakeoverTimeout))
        {
            _logError($"{_hostDisplayName} still could not become primary after force-terminating the blocking incompatible peer.");
            return false;
        }

        _logInfo($"{_hostDisplayName} took over primary ownership after force-terminating the blocking incompatible peer.");
        return true;
    }

    internal async Task<SingleInstanceDispatchResult> DispatchToExistingPrimaryAsync(IReadOnlyList<string> args)
    {
        // Always replaced on the first attempt, because the constructor requires a positive count.
        var lastResult = new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.PrimaryUnavailable);

        for (var attempt = 0; attempt < _dispatchRetryCount; attempt++)
        {
            lastResult = await _dispatchToExistingPrimaryAsync(args);
            if (lastResult.Status != SingleInstanceDispatchStatus.PrimaryUnavailable)
            {
                return lastResult;
            }

            // No delay follows the last attempt; with 3 attempts and the default 200 ms delay, at
            // most 400 ms is spent waiting.
            if (attempt < _dispatchRetryCount - 1)
            {
                await Task.Delay(_dispatchRetryDelay);
            }
        }

        return lastResult;
    }
}
