/*
 * Runs tray actions and exit requests for the resident process. Each action passes through
 * ResidentTrayActionCoordinator.TryRunAsync and is dispatched with the injected runOnUiAsync. Any
 * exception is logged and shown to the user instead of propagating. Exit is delegated to
 * ResidentHostExitCoordinator and reported as a failure only when no exit is already under way.
 */
namespace Dallario;

public sealed class ResidentTrayWorkflowService
{
    private readonly ResidentTrayActionCoordinator _trayActionCoordinator;
    private readonly ResidentHostExitCoordinator _exitCoordinator;
    private readonly Func<Func<Task>, Task> _runOnUiAsync;
    private readonly Action<string, string>? _showInfo;
    private readonly Action<string, Exception>? _logError;

    public ResidentTrayWorkflowService(
        ResidentTrayActionCoordinator trayActionCoordinator,
        ResidentHostExitCoordinator exitCoordinator,
        Func<Func<Task>, Task> runOnUiAsync,
        Action<string, string>? showInfo = null,
        Action<string, Exception>? logError = null)
    {
        _trayActionCoordinator = trayActionCoordinator ?? throw new ArgumentNullException(nameof(trayActionCoordinator));
        _exitCoordinator = exitCoordinator ?? throw new ArgumentNullException(nameof(exitCoordinator));
        _runOnUiAsync = runOnUiAsync ?? throw new ArgumentNullException(nameof(runOnUiAsync));
        _showInfo = showInfo;
        _logError = logError;
    }

    public async Task RequestExitAsync()
    {
        var requested = await _exitCoordinator.TryRequestExitAsync().ConfigureAwait(true);
        if (requested)
        {
            return;
        }

        // A refused request while an exit is already in progress is treated as a repeat and stays
        // silent. Any other refusal shows the failure notice.
        if (!_exitCoordinator.IsExitInProgress)
        {
            _showInfo?.Invoke("Dallario Capture", "Exit failed. See the run log for details.");
        }
    }

    public async Task ExecuteActionAsync(string label, Func<Task> callback)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(callback);

        try
        {
            // The callback runs inside runOnUiAsync, which the coordinator in turn wraps.
            // Exceptions from any of the three layers reach the catch below.
            await _trayActionCoordinator.TryRunAsync(label, () => _runOnUiAsync(callback)).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            _logError?.Invoke($"Tray action '{label}' failed.", error);
            // The exception message is shown after the label, for example "Region Capture failed:
            // " followed by the message.
            _showInfo?.Invoke("Dallario Capture", $"{label} failed: {error.Message}");
        }
    }
}
