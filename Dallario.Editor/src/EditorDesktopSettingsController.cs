/*
 * Keeps the workspace's preview-before-editing flag, its saved preference and the capture preview
 * checkpoint in step. A startup load reads the saved value off the UI path and applies it later.
 * Meanwhile, HandleWorkspacePropertyChanged saves each change of the flag and switches the
 * checkpoint on or off. While the load is pending, a change that the load did not make itself
 * marks the user's choice as winning, and the late result is dropped.
 */
using System;
using System.Threading.Tasks;
using Dallario.Models;
using Dallario.Services;
using Dallario.ViewModels;

namespace Dallario;

internal sealed class EditorDesktopSettingsController
{
    private readonly MainViewModel _viewModel;
    private readonly IEditorDesktopSettingsControllerHost _host;
    private readonly CaptureReviewCheckpointPreferenceService _captureReviewCheckpointPreferenceService;
    /// <summary>
    /// Supplies the startup preferences. The default runs the service's synchronous Load on the
    /// thread pool.
    /// </summary>
    private readonly Func<Task<CaptureReviewCheckpointPreferences>> _loadPreferencesAsync;
    private bool _isDeferredPreviewPreferenceLoadPending;
    /// <summary>
    /// Set while the loaded value is being assigned, so the change that assignment raises is not
    /// mistaken for a user change.
    /// </summary>
    private bool _isApplyingDeferredPreviewBeforeEditingPreference;
    /// <summary>
    /// Once set, the deferred load skips applying its result. Nothing in this class clears it
    /// again.
    /// </summary>
    private bool _previewBeforeEditingPreferenceChangedBeforeStartupLoad;

    internal EditorDesktopSettingsController(
        MainViewModel viewModel,
        IEditorDesktopSettingsControllerHost host,
        CaptureReviewCheckpointPreferenceService captureReviewCheckpointPreferenceService,
        Func<Task<CaptureReviewCheckpointPreferences>>? loadPreferencesAsync = null)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _captureReviewCheckpointPreferenceService = captureReviewCheckpointPreferenceService ?? throw new ArgumentNullException(nameof(captureReviewCheckpointPreferenceService));
        _loadPreferencesAsync = loadPreferencesAsync ?? (() => Task.Run(() => _captureReviewCheckpointPreferenceService.Load()));
    }

    internal void HandleWorkspacePropertyChanged(string? propertyName)
    {
        // Every other property is ignored. The comparison is ordinal, and a null name never
        // matches.
        if (!string.Equals(propertyName, nameof(EditorCaptureWorkspaceViewModel.IsPreviewBeforeEditingEnabled), StringComparison.Ordinal))
        {
            return;
        }

        // A change that arrives mid-load and was not made by the load counts as the user's choice.
        if (_isDeferredPreviewPreferenceLoadPending &&
            !_isApplyingDeferredPreviewBeforeEditingPreference)
        {
            _previewBeforeEditingPreferenceChangedBeforeStartupLoad = true;
        }

        // Saves on every change, including the one the deferred load makes, which writes the
        // loaded value back.
        PersistCaptureReviewCheckpointPreferences();

        // Turning the preference off clears the checkpoint at once. Turning it on activates the
        // checkpoint only if a capture exists.
        if (!_viewModel.Workspace.IsPreviewBeforeEditingEnabled)
        {
            _viewModel.Workspace.IsCapturePreviewCheckpointActive = false;
            return;
        }

        ActivateCapturePreviewCheckpointIfNeeded();
    }

    internal async Task LoadDeferredPreviewCheckpointPreferenceAsync()
    {
        _isDeferredPreviewPreferenceLoadPending = true;

        try
        {
            // ConfigureAwait(true) resumes on the captured context before the workspace property
            // is touched.
            var preferences = await _loadPreferencesAsync().ConfigureAwait(true);
            // The user already changed the flag during the load, so their value stands.
            if (_previewBeforeEditingPreferenceChangedBeforeStartupLoad)
            {
                return;
            }

            _isApplyingDeferredPreviewBeforeEditingPreference = true;
            try
            {
                _viewModel.Workspace.IsPreviewBeforeEditingEnabled = preferences.PreviewBeforeEditingEnabled;
            }
            finally
            {
                _isApplyingDeferredPreviewBeforeEditingPreference = false;
            }
        }
        finally
        {
            // Cleared even if loading throws, so later changes are no longer treated as racing the
            // load.
            _isDeferredPreviewPreferenceLoadPending = false;
        }
    }

    internal void RefreshCapturePreviewCheckpointForCurrentState()
    {
        ActivateCapturePreviewCheckpointIfNeeded();
    }

    internal void OpenDesktopSettings()
    {
        _host.CloseMoreSurface();

        // The nullable result counts both false and null as cancel.
        if (_host.ShowDesktopSettingsDialog() != true)
        {
            return;
        }

        // Re-reads the stored preference from the service, not the workspace, and pushes it into
        // the workspace.
        var preferences = _captureReviewCheckpointPreferenceService.Load();
        _viewModel.Workspace.IsPreviewBeforeEditingEnabled = preferences.PreviewBeforeEditingEnabled;
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Settings",
            "Updated desktop settings."));
    }

    internal void DismissCapturePreviewCheckpoint()
    {
        if (!_viewModel.Workspace.IsCapturePreviewCheckpointActive)
        {
            return;
        }

        _viewModel.Workspace.IsCapturePreviewCheckpointActive = false;
        _host.ApplyWorkflowStatus(new WorkflowStatus(
            "Edit",
            "Editing tools are now enabled for the current capture."));
    }

    private void PersistCaptureReviewCheckpointPreferences()
    {
        try
        {
            // Save failures are logged and swallowed, so they never interrupt the property change
            // that triggered the save.
            _captureReviewCheckpointPreferenceService.Save(new CaptureReviewCheckpointPreferences(
                _viewModel.Workspace.IsPreviewBeforeEditingEnabled));
        }
        catch (Exception ex)
        {
            RunLog.Error(
                nameof(EditorDesktopSettingsController),
                "Persisting capture preview checkpoint preferences failed.",
                ex);
        }
    }

    private void ActivateCapturePreviewCheckpointIfNeeded()
    {
        // Requires both a capture and the enabled preference. Otherwise the checkpoint is forced
        // off.
        if (!_viewModel.Workspace.HasCapture || !_viewModel.Workspace.IsPreviewBeforeEditingEnabled)
        {
            _viewModel.Workspace.IsCapturePreviewCheckpointActive = false;
            return;
        }

        _host.PrepareForCapturePreviewCheckpointActivation();
        _viewModel.Workspace.IsCapturePreviewCheckpointActive = true;
    }
}
