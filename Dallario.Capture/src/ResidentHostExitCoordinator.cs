/*
 * Runs an explicit shutdown of the resident host only once at a time. It waits for active motion
 * capture to stop, marks and notifies peer hosts, logs, and then requests application shutdown. A
 * failure in the wait or in the notification is logged and the sequence continues, so neither can
 * block the exit.
 */
namespace Dallario;

public sealed class ResidentHostExitCoordinator
{
    private readonly Func<Task> _waitForActiveMotionStopAsync;
    private readonly Func<Task> _notifyPeerHostsAsync;
    private readonly Action _requestApplicationShutdown;
    private readonly Action<string>? _logInfo;
    private readonly Action<string, Exception>? _logError;
    /// <summary>
    /// Both flags are ints so Interlocked and Volatile can operate on them; 1 means set.
    /// </summary>
    private int _exitInProgress;
    private int _hasAttemptedPeerShutdown;

    public ResidentHostExitCoordinator(
        Func<Task> waitForActiveMotionStopAsync,
        Func<Task> notifyPeerHostsAsync,
        Action requestApplicationShutdown,
        Action<string>? logInfo = null,
        Action<string, Exception>? logError = null)
    {
        _waitForActiveMotionStopAsync = waitForActiveMotionStopAsync
            ?? throw new ArgumentNullException(nameof(waitForActiveMotionStopAsync));
        _notifyPeerHostsAsync = notifyPeerHostsAsync
            ?? throw new ArgumentNullException(nameof(notifyPeerHostsAsync));
        _requestApplicationShutdown = requestApplicationShutdown
            ?? throw new ArgumentNullException(nameof(requestApplicationShutdown));
        _logInfo = logInfo;
        _logError = logError;
    }

    public bool HasAttemptedPeerShutdown => Volatile.Read(ref _hasAttemptedPeerShutdown) == 1;

    public bool IsExitInProgress => Volatile.Read(ref _exitInProgress) == 1;

    public async Task<bool> TryRequestExitAsync()
    {
        // Exchange both claims the exit and returns the old value, so only the first of several
        // concurrent callers proceeds. After a successful exit the flag stays 1, and later calls
        // return false.
        if (Interlocked.Exchange(ref _exitInProgress, 1) == 1)
        {
            return false;
        }

        try
        {
            try
            {
                await _waitForActiveMotionStopAsync();
            }
            catch (Exception exception)
            {
                _logError?.Invoke(
                    "Waiting for active motion capture to stop during explicit resident-host exit failed.",
                    exception);
            }

            // Set before notifying, so HasAttemptedPeerShutdown is true even when the notification
            // throws.
            Interlocked.Exchange(ref _hasAttemptedPeerShutdown, 1);

            try
            {
                await _notifyPeerHostsAsync();
            }
            catch (Exception exception)
            {
                _logError?.Invoke(
                    "Sending peer-host shutdown notifications during explicit resident-host exit failed.",
                    exception);
            }

            _logInfo?.Invoke("Explicit tray exit requested. Shutting down the resident capture host.");
            _requestApplicationShutdown();
            return true;
        }
        catch (Exception exception)
        {
            Interlocked.Exchange(ref _exitInProgress, 0);
            _logError?.Invoke("Requesting resident-host application shutdown failed.", exception);
            return false;
        }
    }
}
