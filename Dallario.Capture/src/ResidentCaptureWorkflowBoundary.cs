/*
 * Declares the boundaries between the resident capture workflows and the application that hosts
 * them. Each interface groups the callbacks one workflow needs: access state and sign-in, the tray
 * shell, motion capture, still capture, the region overlay and shutdown. Workflow code calls only
 * through these members, so an implementation can be swapped in without touching the workflows.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Auth and license state come in two forms: read synchronously as snapshots, or requested
/// asynchronously with cancellation. The resulting snapshots are passed back through the Dispatch
/// methods.
/// </summary>
internal interface IResidentDesktopAccessWorkflowHost
{
    DesktopAuthStateSnapshot ResolveCurrentAuthState();

    DesktopLicenseStateSnapshot ResolveCurrentLicenseState();

    Task<DesktopAuthStateSnapshot> RequestSignInAsync(CancellationToken cancellationToken);

    Task<DesktopAuthStateSnapshot> RequestLogoutAsync(CancellationToken cancellationToken);

    Task<DesktopLicenseStateSnapshot> RequestLicenseActivationAsync(CancellationToken cancellationToken);

    Task DispatchAuthStatusAsync(DesktopAuthStateSnapshot state);

    Task DispatchLicenseStatusAsync(DesktopLicenseStateSnapshot state);

    Task DispatchAccessStatusAsync(DesktopAccessStateSnapshot state);

    Task OpenControlAsync();

    Task ReplayPendingAccessIntentAsync(PendingAccessIntent intent);

    void ShowInfo(string title, string message);
}

/// <summary>
/// ResidentTrayShellService drives this host. At startup it cleans up files and prepares the hotkey
/// before the tray icon is shown, and registers the hotkey after. It then starts the three status
/// reports without awaiting them and schedules warm start preparation. The remaining task methods
/// back the tray menu entries.
/// </summary>
internal interface IResidentTrayShellHost
{
    void CleanupStaleHandoffFiles();

    void LoadConfiguredHotkey();

    void EnsureHotkeyAttachment();

    void TryRegisterHotkey();

    Task ReportAuthStatusAsync();

    Task ReportLicenseStatusAsync();

    Task ReportAccessStatusAsync();

    void ScheduleWarmStartPreparation();

    Task OpenControlAsync();

    Task OpenEditorAsync();

    Task StartSignInAsync();

    Task LogoutAsync();

    /// <summary>
    /// Every tray menu entry passes a delaySeconds of 0.
    /// </summary>
    Task TryExecuteCaptureAsync(CaptureMode mode, int delaySeconds);

    Task TryExecutePreviousRegionCaptureAsync(int delaySeconds);

    Task TryExecuteRepeatLastStillCaptureAsync();

    /// <summary>
    /// The tray menu calls this with zero delay and a null profileKey.
    /// </summary>
    Task TryStartMotionCaptureAsync(int delaySeconds, string? profileKey);

    Task StopMotionCaptureAsync();

    Task ReloadHotkeyAsync();
}

/// <summary>
/// Gives the motion workflow editor argument delivery, control and editor visibility, progress and
/// result dispatch, and user notices.
/// </summary>
internal interface IResidentMotionCaptureWorkflowHost
{
    Task SendEditorArgsAsync(IReadOnlyList<string> args);

    Task DispatchEditorCaptureArgsAsync(IReadOnlyList<string> args);

    Task HideControlIfRunningAsync();

    Task HideEditorIfRunningAsync();

    Task RestoreControlIfRunningAsync();

    Task DispatchMotionStartedAsync(System.Windows.Int32Rect region, MotionCaptureProfile profile);

    Task DispatchMotionStoppedAsync(string state, string message);

    Task DispatchMotionProgressAsync(int frameCount, long elapsedMilliseconds);

    Task DispatchMotionCaptureAsync(LiveMotionCaptureResult result);

    void ShowInfo(string title, string message);

    void ShowMotionFailureNotification(string message, bool isOversizedRegion);
}

internal interface IResidentStillCaptureWorkflowHost
{
    Task SendEditorArgsAsync(IReadOnlyList<string> args);

    Task HideControlIfRunningAsync();

    Task HideEditorIfRunningAsync();

    Task RestoreControlIfRunningAsync();

    void ShowInfo(string title, string message);

    nint GetExcludedWindowHandle();
}

/// <summary>
/// Matches the shape of WPF Window.ShowDialog, so a window type that also exposes a SelectedRegion
/// Int32Rect can implement it directly.
/// </summary>
internal interface IResidentRegionOverlayDialog
{
    System.Windows.Int32Rect SelectedRegion { get; }

    bool? ShowDialog();
}

/// <summary>
/// Shutdown is split into two calls: one records that a peer requested it, and the other starts the
/// application shutdown itself.
/// </summary>
internal interface IResidentShutdownLifecycleHost
{
    void MarkPeerShutdownRequested();

    void RequestApplicationShutdownCore();
}
