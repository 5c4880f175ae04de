/*
 * Drives hiding and showing of the control window around captures and warm starts, keeping two
 * flags on the host while the host performs every actual window change. A warm-started window
 * stays marked prepared after it is hidden, and the next restore or activation reveals it first.
 */
namespace Dallario;

internal sealed class ControlWindowShellLifecycleService
{
    private readonly IControlWindowShellLifecycleHost _host;

    public ControlWindowShellLifecycleService(IControlWindowShellLifecycleHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public void HideForCapture()
    {
        // A warm-started window that is still hidden is left as is, and the capture flag stays
        // false, so the later restore returns early.
        if (_host.IsWarmStartPrepared && !_host.IsWindowVisible)
        {
            return;
        }

        if (_host.IsHiddenForCapture)
        {
            return;
        }

        _host.IsHiddenForCapture = true;
        _host.HideWindow();
    }

    public void RestoreFromCapture()
    {
        if (!_host.IsHiddenForCapture)
        {
            return;
        }

        _host.IsHiddenForCapture = false;
        // Clears any warm-start state before placement and showing.
        RevealWarmStartWindowIfNeeded();
        _host.EnsureVisiblePlacement();
        _host.ShowNormalWindow();
        _host.RefreshRepeatableCaptureUi();
    }

    public void ActivateControlWindow()
    {
        RevealWarmStartWindowIfNeeded();
        _host.EnsureVisiblePlacement();
        _host.EnsureForegroundActivation();
    }

    public void PrepareWarmStartLaunch()
    {
        if (_host.IsWarmStartPrepared)
        {
            return;
        }

        _host.IsWarmStartPrepared = true;
        _host.ApplyWarmStartPreparedPresentation();
    }

    public void FinalizeWarmStartLaunch()
    {
        if (!_host.IsWarmStartPrepared)
        {
            return;
        }

        _host.HideWindow();
        _host.LogWarmStartPreparationCompleted();
    }

    private void RevealWarmStartWindowIfNeeded()
    {
        if (!_host.IsWarmStartPrepared)
        {
            return;
        }

        _host.IsWarmStartPrepared = false;
        _host.ApplyWarmStartVisiblePresentation();
        _host.LogWarmStartActivationReused();
    }
}
