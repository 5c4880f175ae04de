namespace Dallario;

/// <summary>
/// Serializes tray-menu actions so one click cannot open multiple capture or status flows.
/// </summary>
public sealed class ResidentTrayActionCoordinator
{
    /// <summary>
    /// One slot, taken with Wait(0) so extra clicks fail at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _actionGate = new(1, 1);
    private readonly Action _dismissMenu;
    private readonly Action<bool> _setMenuActionsEnabled;
    private readonly Action<string>? _logInfo;
    private readonly Action<string, Exception>? _logError;

    /// <summary>
    /// Initializes a coordinator around platform-specific tray UI operations.
    /// </summary>
    public ResidentTrayActionCoordinator(
        Action dismissMenu,
        Action<bool> setMenuActionsEnabled,
        Action<string>? logInfo = null,
        Action<string, Exception>? logError = null)
    {
        _dismissMenu = dismissMenu ?? throw new ArgumentNullException(nameof(dismissMenu));
        _setMenuActionsEnabled = setMenuActionsEnabled ?? throw new ArgumentNullException(nameof(setMenuActionsEnabled));
        _logInfo = logInfo;
        _logError = logError;
    }

    /// <summary>
    /// Gets whether a tray action is currently in progress.
    /// </summary>
    public bool IsActionInProgress => _actionGate.CurrentCount == 0;

    /// <summary>
    /// Runs a tray action unless another tray action is already in progress.
    /// </summary>
    /// <remarks>
    /// The caller should put capture requests into their normal <c>ResidentCaptureGateService</c>
    /// state machine before awaiting this method. This coordinator only deduplicates idle tray
    /// menu choices. It does not validate active capture state or recover a stuck capture request.
    /// </remarks>
    public async Task<bool> TryRunAsync(string label, Func<Task> callback)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(callback);

        // A non-blocking attempt; an action already running makes this call return false and log,
        // without waiting.
        if (!_actionGate.Wait(0))
        {
            _logInfo?.Invoke($"Ignored tray action '{label}' because another tray action is already running.");
            return false;
        }

        try
        {
            // The menu is dismissed and disabled before the callback, so the menu is not left open
            // or clickable while the action runs.
            TryDismissMenu(label);
            TrySetMenuActionsEnabled(label, isEnabled: false);
            // Exceptions from the callback propagate to the caller, but finally still re-enables
            // the menu and frees the slot.
            await callback();
            return true;
        }
        finally
        {
            // Menu re-enabling cannot throw here, so Release always runs and the gate cannot stay
            // stuck at zero.
            TrySetMenuActionsEnabled(label, isEnabled: true);
            _actionGate.Release();
        }
    }

    /// <summary>
    /// A failure to dismiss the menu is logged and ignored, so a UI error never blocks the action.
    /// </summary>
    private void TryDismissMenu(string label)
    {
        try
        {
            _dismissMenu();
        }
        catch (Exception exception)
        {
            _logError?.Invoke($"Dismissing the tray menu before '{label}' failed.", exception);
        }
    }

    private void TrySetMenuActionsEnabled(string label, bool isEnabled)
    {
        try
        {
            _setMenuActionsEnabled(isEnabled);
        }
        catch (Exception exception)
        {
            _logError?.Invoke($"Updating tray-menu enabled state before '{label}' failed.", exception);
        }
    }
}
