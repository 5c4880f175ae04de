namespace Dallario;

/// <summary>
/// Owns optional Control handoff dispatch for resident-host commands while keeping local fallback decisions at the shell boundary.
/// </summary>
public sealed class ResidentControlBridgeDispatchService
{
    /// <summary>
    /// The shell supplies the bridge send and the warning display as delegates. This class only
    /// decides which one to call and what to return.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, Task<bool>> _trySendControlBridgeAsync; private readonly Action _resetControlBridgeAvailabilityWarning; private readonly Action<string> _reportControlBridgeUnavailable; private readonly Action<string, Exception>? _logError;

    /// <summary>Initializes dispatch with the bridge and warning ports supplied by the resident shell.</summary>
    public ResidentControlBridgeDispatchService(
        Func<IReadOnlyList<string>, Task<bool>> trySendControlBridgeAsync,
        Action resetControlBridgeAvailabilityWarning,
        Action<string> reportControlBridgeUnavailable,
        Action<string, Exception>? logError = null)
    {
        _trySendControlBridgeAsync = trySendControlBridgeAsync ?? throw new ArgumentNullException(nameof(trySendControlBridgeAsync));
        _resetControlBridgeAvailabilityWarning = resetControlBridgeAvailabilityWarning ?? throw new ArgumentNullException(nameof(resetControlBridgeAvailabilityWarning));
        _reportControlBridgeUnavailable = reportControlBridgeUnavailable ?? throw new ArgumentNullException(nameof(reportControlBridgeUnavailable));
        _logError = logError;
    }

    /// <summary>
    /// Tries a bridge-routed resident command and reports unavailable service with the supplied operation label.
    /// </summary>
    public async Task<bool> TryDispatchAsync(IReadOnlyList<string> args, string unavailableOperationLabel, string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentException.ThrowIfNullOrWhiteSpace(unavailableOperationLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);

        try
        {
            // A false result means the bridge could not be reached without throwing. That case
            // reports the unavailability with the caller's label, while an exception is logged
            // with the caller's message. Both cases return false, so the shell can fall back
            // locally.
            if (await _trySendControlBridgeAsync(args))
            {
                // A successful send clears any earlier unavailability warning, so it can show
                // again the next time the bridge drops.
                _resetControlBridgeAvailabilityWarning();
                return true;
            }

            _reportControlBridgeUnavailable(unavailableOperationLabel);
            return false;
        }
        catch (Exception ex)
        {
            _logError?.Invoke(errorMessage, ex);
            return false;
        }
    }
}
