/*
 * Drives the shortcut editor popup by keeping a committed configuration, loaded from settings and
 * shown as HotkeyLabel, and a pending one that the user edits and that appears as the preview
 * label. Both are mirrored into the view model's shell presentation along with the hint, the
 * recording flag and the registration status. While recording, each keystroke goes through
 * EditorHotkeyRecordingService, and the outcome kind picks the hint and may replace the pending
 * configuration. Applying saves the pending value, makes it current and asks the host to reload
 * the shortcut. Until a load method runs, the current configuration is the type's default value.
 */
using System.Windows.Input;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed class EditorHotkeyController
{
    /// <summary>
    /// Hint texts shown under the editor; each state change below picks exactly one of them.
    /// </summary>
    private const string HotkeyEditorIdleHint = "Record a shortcut. PrintScreen works without modifiers.";
    private const string HotkeyEditorRecordingHint = "Press the shortcut now. Esc cancels recording.";
    private const string HotkeyEditorModifierHint = "Add a non-modifier key to finish recording.";
    private const string HotkeyEditorUnsupportedHint = "Use Ctrl/Alt/Shift/Win, or choose PrintScreen or an F-key without modifiers.";
    private const string HotkeyEditorRecordedHint = "Apply the recorded shortcut immediately or keep editing.";
    private const string HotkeyEditorCanceledHint = "Recording canceled. Click Record to try again.";

    private readonly MainViewModel _viewModel;
    private readonly IEditorHotkeyControllerHost _host;
    private readonly HotkeyConfigurationService _hotkeyConfigurationService;
    private readonly EditorHotkeyRecordingService _hotkeyRecordingService;
    private readonly string? _hotkeySettingsDirectoryOverride;

    /// <summary>
    /// Committed shortcut, always stored normalized; it changes only through
    /// ApplyHotkeyConfiguration.
    /// </summary>
    private HotkeyConfiguration _currentHotkeyConfiguration;
    /// <summary>
    /// Edited but unsaved shortcut; Open, load and apply all overwrite it with the current value.
    /// </summary>
    private HotkeyConfiguration _pendingHotkeyConfiguration;

    internal EditorHotkeyController(
        MainViewModel viewModel,
        IEditorHotkeyControllerHost host,
        HotkeyConfigurationService hotkeyConfigurationService,
        EditorHotkeyRecordingService hotkeyRecordingService,
        string? hotkeySettingsDirectoryOverride)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _hotkeyConfigurationService = hotkeyConfigurationService ?? throw new ArgumentNullException(nameof(hotkeyConfigurationService));
        _hotkeyRecordingService = hotkeyRecordingService ?? throw new ArgumentNullException(nameof(hotkeyRecordingService));
        _hotkeySettingsDirectoryOverride = hotkeySettingsDirectoryOverride;
    }

    /// <summary>
    /// The setter normalizes and shows the recorded hint but leaves the recording flag as it is.
    /// </summary>
    internal HotkeyConfiguration PendingHotkeyConfiguration
    {
        get => _pendingHotkeyConfiguration;
        set
        {
            _pendingHotkeyConfiguration = _hotkeyConfigurationService.Normalize(value);
            SyncHotkeyEditor(_pendingHotkeyConfiguration, HotkeyEditorRecordedHint);
        }
    }

    /// <summary>
    /// Registration status is reset because loading a configuration says nothing about whether the
    /// host has registered it.
    /// </summary>
    internal void LoadConfiguredHotkey()
    {
        ApplyHotkeyConfiguration(_hotkeyConfigurationService.Load(_hotkeySettingsDirectoryOverride));
        _viewModel.ShellPresentation.IsHotkeyRegistered = false;
        _viewModel.ShellPresentation.HasResolvedHotkeyStatus = false;
        _viewModel.ShellPresentation.HotkeyStatusMessage = string.Empty;
    }

    /// <summary>
    /// The settings read runs on the thread pool; the rest continues on the awaiting caller's
    /// context, so view-model updates happen there.
    /// </summary>
    internal async Task LoadConfiguredHotkeyAsync()
    {
        var configuration = await Task.Run(() => _hotkeyConfigurationService.Load(_hotkeySettingsDirectoryOverride));
        ApplyHotkeyConfiguration(configuration);
        _viewModel.ShellPresentation.IsHotkeyRegistered = false;
        _viewModel.ShellPresentation.HasResolvedHotkeyStatus = false;
        _viewModel.ShellPresentation.HotkeyStatusMessage = string.Empty;
    }

    /// <summary>
    /// Reopening discards any unapplied edit by copying the current shortcut into pending, and
    /// clears a recording flag left on from a previous session.
    /// </summary>
    internal void OpenHotkeyEditor()
    {
        _host.CloseMoreSurface();
        _pendingHotkeyConfiguration = _currentHotkeyConfiguration;
        SyncHotkeyEditor(_pendingHotkeyConfiguration, HotkeyEditorIdleHint);
        StopHotkeyRecording(HotkeyEditorIdleHint);
        _host.OpenHotkeyEditor();
    }

    /// <summary>
    /// Pending is not reverted here; the next OpenHotkeyEditor does that.
    /// </summary>
    internal void CloseHotkeyEditor()
    {
        StopHotkeyRecording(HotkeyEditorIdleHint);
        _host.CloseHotkeyEditor();
    }

    /// <summary>
    /// Only the pending value changes; nothing is saved until ApplyHotkeyAsync.
    /// </summary>
    internal void ResetHotkey()
    {
        _pendingHotkeyConfiguration = _hotkeyConfigurationService.GetDefault();
        SyncHotkeyEditor(_pendingHotkeyConfiguration, HotkeyEditorRecordedHint);
        StopHotkeyRecording(HotkeyEditorRecordedHint);
    }

    internal async Task ApplyHotkeyAsync()
    {
        try
        {
            // Saving comes first, so if Save throws, the current shortcut and label stay unchanged
            // and only the catch block reports the failure.
            _hotkeyConfigurationService.Save(_pendingHotkeyConfiguration, _hotkeySettingsDirectoryOverride);
            ApplyHotkeyConfiguration(_pendingHotkeyConfiguration);
            // Clear the locally cached resolved status and ask the capture host to own reload + resync.
            _viewModel.ShellPresentation.HasResolvedHotkeyStatus = false;
            _viewModel.ShellPresentation.HotkeyStatusMessage = string.Empty;
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Pending",
                "Hotkey settings saved. Asking the capture host to reload the shortcut."));
            // If the reload fails, the new shortcut is already saved and current; only the
            // registration status is marked failed.
            await _host.ReloadHotkeyAsync();
        }
        catch (Exception ex)
        {
            RunLog.Error("EditorHotkeyController", "Saving or reloading the hotkey configuration failed.", ex);
            _viewModel.ShellPresentation.IsHotkeyRegistered = false;
            // The fixed prefix keeps the message non-blank, so CreateHotkeyUnavailableStatus never
            // throws here.
            _viewModel.ShellPresentation.HotkeyStatusMessage = "Capture host could not reload the hotkey: " + ex.Message;
            _viewModel.ShellPresentation.HasResolvedHotkeyStatus = true;
            _host.ApplyWorkflowStatus(CreateHotkeyUnavailableStatus(_viewModel.ShellPresentation.HotkeyStatusMessage));
        }
        finally
        {
            // Runs on success and on failure, so the popup always closes and recording always
            // stops after an apply.
            CloseHotkeyEditor();
        }
    }

    /// <summary>
    /// Unlike ApplyHotkeyAsync, this touches neither the configuration nor the popup and only
    /// re-requests registration.
    /// </summary>
    internal async Task RetryHotkeyAsync()
    {
        try
        {
            // Reload remains editor-visible while ownership stays in the capture host.
            _viewModel.ShellPresentation.HasResolvedHotkeyStatus = false;
            _viewModel.ShellPresentation.HotkeyStatusMessage = string.Empty;
            _host.ApplyWorkflowStatus(new WorkflowStatus(
                "Pending",
                "Asking the capture host to reload the configured hotkey."));
            await _host.ReloadHotkeyAsync();
        }
        catch (Exception ex)
        {
            RunLog.Error("EditorHotkeyController", "Retrying hotkey reload through the capture host failed.", ex);
            _viewModel.ShellPresentation.IsHotkeyRegistered = false;
            _viewModel.ShellPresentation.HotkeyStatusMessage = "Capture host could not reload the hotkey: " + ex.Message;
            _viewModel.ShellPresentation.HasResolvedHotkeyStatus = true;
            _host.ApplyWorkflowStatus(CreateHotkeyUnavailableStatus(_viewModel.ShellPresentation.HotkeyStatusMessage));
        }
    }

    internal void StartHotkeyRecording()
    {
        _viewModel.ShellPresentation.IsRecordingHotkey = true;
        _viewModel.ShellPresentation.HotkeyEditorHint = HotkeyEditorRecordingHint;
        // The focus request is queued on the calling thread's dispatcher at Input priority, so it
        // runs after the current handler returns instead of inside it.
        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => _host.FocusHotkeyRecorder()),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    internal void HandleHotkeyEditorPopupClosed()
    {
        // When the popup closes without recording in progress, the existing hint is kept.
        if (_viewModel.ShellPresentation.IsRecordingHotkey)
        {
            StopHotkeyRecording(HotkeyEditorIdleHint);
        }
    }

    /// <summary>
    /// Focus leaving the recorder cancels recording, the same as pressing Esc.
    /// </summary>
    internal void HandleHotkeyRecorderLostKeyboardFocus()
    {
        if (_viewModel.ShellPresentation.IsRecordingHotkey)
        {
            StopHotkeyRecording(HotkeyEditorCanceledHint);
        }
    }

    /// <summary>
    /// Returns true when the keystroke was consumed: every outcome except Ignored, and false
    /// whenever recording is off.
    /// </summary>
    internal bool HandleHotkeyRecordingKey(
        Key key,
        Key systemKey,
        Key imeProcessedKey,
        Key deadCharProcessedKey,
        ModifierKeys modifiers)
    {
        if (!_viewModel.ShellPresentation.IsRecordingHotkey)
        {
            return false;
        }

        var outcome = _hotkeyRecordingService.Process(key, systemKey, imeProcessedKey, deadCharProcessedKey, modifiers);
        switch (outcome.Kind)
        {
            case EditorHotkeyRecordingOutcomeKind.Ignored:
                return false;
            case EditorHotkeyRecordingOutcomeKind.Canceled:
                StopHotkeyRecording(HotkeyEditorCanceledHint);
                break;
            case EditorHotkeyRecordingOutcomeKind.ModifierPending:
                // Recording stays on, so Ctrl followed by K, for example, can still finish the
                // shortcut.
                _viewModel.ShellPresentation.HotkeyEditorHint = HotkeyEditorModifierHint;
                break;
            case EditorHotkeyRecordingOutcomeKind.Unsupported:
                // Recording stays on so the user can try another combination.
                _viewModel.ShellPresentation.HotkeyEditorHint = HotkeyEditorUnsupportedHint;
                break;
            case EditorHotkeyRecordingOutcomeKind.Recorded:
                // Process sets Configuration only for Recorded, so the null-forgiving access
                // holds; the raw value is stored, and only the preview is normalized.
                _pendingHotkeyConfiguration = outcome.Configuration!.Value;
                SyncHotkeyEditor(_pendingHotkeyConfiguration, HotkeyEditorRecordedHint);
                StopHotkeyRecording(HotkeyEditorRecordedHint);
                break;
        }

        return true;
    }

    /// <summary>
    /// Makes current and pending equal, overwriting any edit that is in progress.
    /// </summary>
    private void ApplyHotkeyConfiguration(HotkeyConfiguration configuration)
    {
        _currentHotkeyConfiguration = _hotkeyConfigurationService.Normalize(configuration);
        _viewModel.ShellPresentation.HotkeyLabel = _hotkeyConfigurationService.FormatLabel(_currentHotkeyConfiguration);
        _pendingHotkeyConfiguration = _currentHotkeyConfiguration;
        SyncHotkeyEditor(_currentHotkeyConfiguration, HotkeyEditorIdleHint);
    }

    private void StopHotkeyRecording(string hint)
    {
        _viewModel.ShellPresentation.IsRecordingHotkey = false;
        _viewModel.ShellPresentation.HotkeyEditorHint = hint;
    }

    private void SyncHotkeyEditor(HotkeyConfiguration configuration, string hint)
    {
        // Formats the normalized form, matching how HotkeyLabel is produced from the current
        // configuration.
        var normalized = _hotkeyConfigurationService.Normalize(configuration);
        _viewModel.ShellPresentation.HotkeyEditorPreviewLabel = _hotkeyConfigurationService.FormatLabel(normalized);
        _viewModel.ShellPresentation.HotkeyEditorHint = hint;
    }

    private static WorkflowStatus CreateHotkeyUnavailableStatus(string message)
    {
        // Throws on a blank message; both callers pass a prefixed, non-blank one.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new WorkflowStatus("Attention", message);
    }
}
