/*
 * Builds the notification-area tray menu for the resident capture process and keeps its enabled
 * states current. Each menu entry wraps a host callback and hands it to
 * ResidentTrayWorkflowService.ExecuteActionAsync without awaiting. Exit instead dismisses the menu
 * first and then requests exit. Enabled states are recomputed from two flags, sign-in state and
 * whether startup is blocked, whenever either changes. HandleSourceInitialized runs the startup
 * sequence that creates the menu.
 */
using System.Collections.Generic;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

internal sealed class ResidentTrayShellService
{
    /// <summary>
    /// The labels also serve as keys for SetMenuActionEnabled, so each menu entry and its
    /// enabled-state update are matched only through these shared constants.
    /// </summary>
    private const string OpenControlLabel = "Open Control";
    private const string OpenEditorLabel = "Open Editor";
    private const string SignInLabel = "Sign in";
    private const string SignOutLabel = "Sign out";
    private const string RegionCaptureLabel = "Region Capture";
    private const string LastRegionCaptureLabel = "Last Region Capture";
    private const string RepeatLastCaptureLabel = "Repeat Last Capture";
    private const string WindowCaptureLabel = "Window Capture";
    private const string FullscreenCaptureLabel = "Fullscreen Capture";
    private const string MotionCaptureLabel = "Motion Capture";
    private const string StopMotionCaptureLabel = "Stop Motion Capture";
    private const string ReloadHotkeyLabel = "Reload Hotkey";
    private const string ExitLabel = "Exit";

    /// <summary>
    /// These factories are invoked on every use rather than resolved once, so each call works with
    /// whatever instance the factory returns at that moment.
    /// </summary>
    private readonly Func<NotificationAreaService> _resolveNotificationAreaService;
    private readonly Func<ResidentTrayWorkflowService> _resolveTrayWorkflowService;
    private readonly IResidentTrayShellHost _host;
    /// <summary>
    /// Optional. When it is null, failures while dismissing the menu are swallowed without any
    /// logging.
    /// </summary>
    private readonly Action<string, Exception>? _logError;
    private bool _isAuthenticated;
    /// <summary>
    /// Starts as true, so the capture entries stay disabled until ApplyAccessMenuState reports that
    /// startup is no longer blocked.
    /// </summary>
    private bool _blocksStartup = true;

    public ResidentTrayShellService(
        Func<NotificationAreaService> resolveNotificationAreaService,
        Func<ResidentTrayWorkflowService> resolveTrayWorkflowService,
        IResidentTrayShellHost host,
        Action<string, Exception>? logError = null)
    {
        _resolveNotificationAreaService = resolveNotificationAreaService ?? throw new ArgumentNullException(nameof(resolveNotificationAreaService));
        _resolveTrayWorkflowService = resolveTrayWorkflowService ?? throw new ArgumentNullException(nameof(resolveTrayWorkflowService));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _logError = logError;
    }

    public void HandleSourceInitialized()
    {
        // Stale files and hotkey configuration are handled before the tray exists. The hotkey
        // itself is registered only after the icon is shown.
        _host.CleanupStaleHandoffFiles();
        _host.LoadConfiguredHotkey();
        _host.EnsureHotkeyAttachment();

        var notificationArea = _resolveNotificationAreaService();
        // RefreshActionStates runs right after Initialize, before Show. With the default flags,
        // Sign in is enabled, Sign out is disabled and every capture entry is disabled.
        notificationArea.Initialize("Dallario Capture", CreateDefaultActions());
        RefreshActionStates();
        notificationArea.Show();

        _host.TryRegisterHotkey();
        notificationArea.ShowInfo("Dallario Capture", "Dallario.Capture is running in the notification area.");
        // These tasks are discarded, so the method returns without waiting and does not observe
        // their exceptions.
        _ = _host.ReportAuthStatusAsync();
        _ = _host.ReportLicenseStatusAsync();
        _ = _host.ReportAccessStatusAsync();
        _host.ScheduleWarmStartPreparation();
    }

    public void HandleRestoreControlRequested()
    {
        // Restore goes through the same coordinated tray-action path as the menu entries, which
        // includes error logging and the failure message.
        _ = _resolveTrayWorkflowService().ExecuteActionAsync("Restore control", _host.OpenControlAsync);
    }

    public Task RequestExitAsync()
    {
        return _resolveTrayWorkflowService().RequestExitAsync();
    }

    /// <summary>
    /// Dismissing the menu is best effort. Any exception is logged if a logger was supplied, and
    /// exit is requested regardless.
    /// </summary>
    public async Task RequestExitFromTrayMenuAsync()
    {
        try
        {
            _resolveNotificationAreaService().DismissMenu();
        }
        catch (Exception error)
        {
            _logError?.Invoke("Dismissing the tray menu before 'Exit' failed.", error);
        }

        await RequestExitAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Every capture entry uses zero delay, and motion capture starts with no profile key.
    /// Separators only group the entries, and Exit is built by its own factory.
    /// </summary>
    public IReadOnlyList<NotificationAreaMenuAction> CreateDefaultActions()
    {
        return
        [
            CreateTrayMenuAction(OpenControlLabel, _host.OpenControlAsync),
            CreateTrayMenuAction(OpenEditorLabel, _host.OpenEditorAsync),
            NotificationAreaMenuAction.Separator(),
            CreateTrayMenuAction(SignInLabel, _host.StartSignInAsync),
            CreateTrayMenuAction(SignOutLabel, _host.LogoutAsync),
            NotificationAreaMenuAction.Separator(),
            CreateTrayMenuAction(RegionCaptureLabel, () => _host.TryExecuteCaptureAsync(CaptureMode.Region, 0)),
            CreateTrayMenuAction(LastRegionCaptureLabel, () => _host.TryExecutePreviousRegionCaptureAsync(0)),
            CreateTrayMenuAction(RepeatLastCaptureLabel, _host.TryExecuteRepeatLastStillCaptureAsync),
            CreateTrayMenuAction(WindowCaptureLabel, () => _host.TryExecuteCaptureAsync(CaptureMode.ActiveWindow, 0)),
            CreateTrayMenuAction(FullscreenCaptureLabel, () => _host.TryExecuteCaptureAsync(CaptureMode.Fullscreen, 0)),
            NotificationAreaMenuAction.Separator(),
            CreateTrayMenuAction(MotionCaptureLabel, () => _host.TryStartMotionCaptureAsync(0, null)),
            CreateTrayMenuAction(StopMotionCaptureLabel, _host.StopMotionCaptureAsync),
            NotificationAreaMenuAction.Separator(),
            CreateTrayMenuAction(ReloadHotkeyLabel, _host.ReloadHotkeyAsync),
            NotificationAreaMenuAction.Separator(),
            CreateTrayExitMenuAction()
        ];
    }

    /// <summary>
    /// Both setters store their flag and then reapply every enabled state, so the order in which
    /// they are called does not affect the final menu.
    /// </summary>
    public void ApplyAuthenticationMenuState(bool isAuthenticated)
    {
        _isAuthenticated = isAuthenticated;
        RefreshActionStates();
    }

    public void ApplyAccessMenuState(bool blocksStartup)
    {
        _blocksStartup = blocksStartup;
        RefreshActionStates();
    }

    private NotificationAreaMenuAction CreateTrayMenuAction(string label, Func<Task> callback)
    {
        // The click handler returns immediately. The label also names the action in the failure
        // log and the failure message.
        return new NotificationAreaMenuAction(label, () =>
        {
            _ = _resolveTrayWorkflowService().ExecuteActionAsync(label, callback);
        }, true);
    }

    private NotificationAreaMenuAction CreateTrayExitMenuAction()
    {
        // Exit is the only entry marked StaysEnabledWhileActionsRun. Its click skips the workflow
        // coordinator and goes straight to RequestExitFromTrayMenuAsync.
        return new NotificationAreaMenuAction(ExitLabel, () =>
        {
            _ = RequestExitFromTrayMenuAsync();
        }, true) { StaysEnabledWhileActionsRun = true };
    }

    private void RefreshActionStates()
    {
        var notificationArea = _resolveNotificationAreaService();
        // Only _blocksStartup gates the capture group, which here also covers Stop Motion Capture
        // and Reload Hotkey. Open Control, Open Editor and Exit are always enabled. Sign in and
        // Sign out are mutually exclusive, based on _isAuthenticated.
        var allowCaptureActions = !_blocksStartup;
        notificationArea.SetMenuActionEnabled(OpenControlLabel, true);
        notificationArea.SetMenuActionEnabled(OpenEditorLabel, true);
        notificationArea.SetMenuActionEnabled(SignInLabel, !_isAuthenticated);
        notificationArea.SetMenuActionEnabled(SignOutLabel, _isAuthenticated);
        notificationArea.SetMenuActionEnabled(RegionCaptureLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(LastRegionCaptureLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(RepeatLastCaptureLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(WindowCaptureLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(FullscreenCaptureLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(MotionCaptureLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(StopMotionCaptureLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(ReloadHotkeyLabel, allowCaptureActions);
        notificationArea.SetMenuActionEnabled(ExitLabel, true);
    }
}
