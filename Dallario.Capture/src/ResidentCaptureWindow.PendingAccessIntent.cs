using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dallario.Models;
using Dallario.Services;
using CaptureMode = Dallario.Models.CaptureMode;

namespace Dallario;

/// <summary>
/// Records a capture or motion request that was turned away because of missing access,
/// so it can be resumed unattended once access is granted.
/// </summary>
internal readonly record struct PendingAccessIntent(
    PendingAccessIntentKind Kind,
    int DelaySeconds = 0,
    string? ProfileKey = null,
    PixelSize? FixedRegionSize = null);

/// <summary>
/// Nullable seams that let window tests drive the resident lifecycle through disposable stubs instead
/// of live hotkey registration, screen capture, operating-system shutdown, and the real capture
/// workflows.
/// </summary>
internal sealed class ResidentCaptureWindowTestHooks
{
    /// <summary>
    /// Gets or initializes the test replacement for removing stale clipboard-handoff bundles.
    /// </summary>
    public Func<int>? CleanupStaleHandoffFiles { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for loading the configured resident hotkey.
    /// </summary>
    public Func<HotkeyConfiguration>? LoadConfiguredHotkey { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for attaching a window to the message sink.
    /// </summary>
    public Action<Window>? AttachHotkey { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for Win32 hotkey registration.
    /// </summary>
    public Func<ModifierKeys, Key, HotkeyRegistrationResult>? RegisterHotkey { get; init; }

    /// <summary>
    /// Gets or initializes the seam that performs success-only application shutdown.
    /// </summary>
    public Action? RequestApplicationShutdown { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for a delayed region still capture.
    /// </summary>
    public Func<int, Task<CaptureWorkflowResult>>? RunRegionStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for a delayed fullscreen still capture.
    /// </summary>
    public Func<int, Task<CaptureWorkflowResult>>? RunFullscreenStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for a delayed active-window still capture.
    /// </summary>
    public Func<int, Task<CaptureWorkflowResult>>? RunActiveWindowStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for a scrolling still capture with a chosen stitch style.
    /// </summary>
    public Func<nint, int, Task<CaptureWorkflowResult>>? RunScrollingStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for repeating a remembered region still capture.
    /// </summary>
    public Func<RepeatableStillCaptureRequest, string, Task<CaptureWorkflowResult>>? RunRepeatableRegionStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for repeating a fullscreen still capture.
    /// </summary>
    public Func<RepeatableStillCaptureRequest, string, Task<CaptureWorkflowResult>>? RunRepeatableFullscreenStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for repeating an active-window still capture.
    /// </summary>
    public Func<RepeatableStillCaptureRequest, string, Task<CaptureWorkflowResult>>? RunRepeatableActiveWindowStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the smart-null replacement for a full still-capture workflow after delay handling.
    /// </summary>
    public ResidentStillCaptureWorkflowExecutionDelegate? ExecuteStillCaptureWorkflowAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for one immediate still-capture workflow execution.
    /// </summary>
    public Func<CaptureMode, int, PixelSize?, Task<CaptureWorkflowResult>>? ExecuteStillCaptureModeAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for repeating a remembered still capture.
    /// </summary>
    public Func<RepeatableStillCaptureRequest, string, Task<CaptureWorkflowResult>>? ExecuteRepeatableStillCaptureModeAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for resident still-capture handoff dispatch.
    /// </summary>
    public Func<CaptureSnapshot, Task>? DispatchStillCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for resident motion-region acquisition.
    /// </summary>
    public Func<int, Task<RegionSelectionResult>>? AcquireMotionRegionAsync { get; init; }

    /// <summary>
    /// Gets or initializes the smart-null replacement for resident motion-start validation.
    /// </summary>
    public Func<Int32Rect, string, ResidentMotionCaptureValidationResult>? ValidateMotionCaptureStart { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for raising a queued active-editor control request.
    /// </summary>
    public Func<IReadOnlyList<string>, Task>? DispatchControlArgsAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for smart-null live motion capture.
    /// </summary>
    public Func<Int32Rect, MotionCaptureProfile, CancellationToken, IProgress<LiveMotionCaptureProgress>?, Task<LiveMotionCaptureResult>>? CaptureLiveMotionRegionAsync { get; init; }

    /// <summary>
    /// Gets or initializes the smart-null replacement for executing one resident motion-capture request.
    /// </summary>
    public ResidentMotionCaptureWorkflowExecutionDelegate? ExecuteMotionCaptureWorkflowAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for resident motion-capture handoff dispatch.
    /// </summary>
    public Func<LiveMotionCaptureResult, Task>? DispatchMotionCaptureAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for resident sign-in startup.
    /// </summary>
    public Func<CancellationToken, Task<DesktopAuthStateSnapshot>>? StartSignInAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for resident remote logout.
    /// </summary>
    public Func<CancellationToken, Task<DesktopAuthStateSnapshot>>? LogoutAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for resident auth-state resolution without the full coordinator.
    /// </summary>
    public Func<DesktopAuthStateSnapshot>? ResolveAuthState { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for resident license-state resolution without the full coordinator.
    /// </summary>
    public Func<DesktopLicenseStateSnapshot>? ResolveLicenseState { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for remote license activation.
    /// </summary>
    public Func<CancellationToken, Task<DesktopLicenseStateSnapshot>>? ActivateLicenseAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for the bounded motion countdown.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task>? DelayAsync { get; init; }

    /// <summary>
    /// Gets or initializes the test replacement for asynchronous warm-start host creation.
    /// </summary>
    public Func<CancellationToken, Task<WarmStartHostPreparationResult>>? PrepareWarmStartHostsAsync { get; init; }
}
