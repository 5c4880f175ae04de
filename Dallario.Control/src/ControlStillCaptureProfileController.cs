using System.Windows.Controls;
using Dallario.Models;
using Dallario.Services;

namespace Dallario;

/// <summary>
/// Owns the control-window still-capture profile menu, save dialog orchestration,
/// inline execution, and inline deletion work.
/// </summary>
internal sealed class ControlStillCaptureProfileController
{
    private readonly CaptureHostClientService _captureHostClient;
    private readonly ControlWindowWorkflowService _workflowService;
    private readonly ControlStillCaptureProfileWorkflowService _stillCaptureProfileWorkflowService;
    private readonly IControlStillCaptureProfileControllerHost _host;

    /// <summary>
    /// Initializes the control-window still-capture profile controller.
    /// </summary>
    /// <param name="captureHostClient">Backend command client.</param>
    /// <param name="workflowService">Shared control workflow logic.</param>
    /// <param name="stillCaptureProfileWorkflowService">Shared still-profile persistence logic.</param>
    /// <param name="host">Visual and window state host implementation.</param>
    public ControlStillCaptureProfileController(
        CaptureHostClientService captureHostClient,
        ControlWindowWorkflowService workflowService,
        ControlStillCaptureProfileWorkflowService stillCaptureProfileWorkflowService,
        IControlStillCaptureProfileControllerHost host)
    {
        _captureHostClient = captureHostClient ?? throw new ArgumentNullException(nameof(captureHostClient));
        _workflowService = workflowService ?? throw new ArgumentNullException(nameof(workflowService));
        _stillCaptureProfileWorkflowService = stillCaptureProfileWorkflowService
                                             ?? throw new ArgumentNullException(nameof(stillCaptureProfileWorkflowService));
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    /// <summary>
    /// Opens the still-capture profile menu under the shared control action row.
    /// </summary>
    public void OpenProfilesMenu()
    {
        // The menu is not offered while recording, because running a still profile is blocked then
        // as well.
        if (_host.IsMotionRecording)
        {
            return;
        }

        _host.OpenCaptureProfilesMenu(BuildStillCaptureProfilesMenu());
    }

    /// <summary>
    /// Prompts for one profile definition from the current control state.
    /// </summary>
    public void SaveProfile()
    {
        ControlStillCaptureProfileDialogSeed seed = _stillCaptureProfileWorkflowService.CreateDialogSeed(_host.SelectedDelaySeconds);
        ControlStillCaptureProfileDialogResult? result = _host.ShowStillCaptureProfileDialog(seed);
        // A null result means the dialog was cancelled, so nothing is saved and the status stays
        // unchanged.
        if (result is null)
        {
            return;
        }

        ControlStillCaptureProfileSaveOutcome outcome = _stillCaptureProfileWorkflowService.SaveProfile(result);
        _host.SetStatusText(outcome.StatusText);
    }

    /// <summary>
    /// Deletes one saved still-capture profile after explicit in-panel confirmation.
    /// </summary>
    /// <param name="profile">Profile to delete.</param>
    public void DeleteProfile(StillCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Deletion only happens after host confirmation; declining leaves the profile and status
        // untouched.
        if (!_host.ConfirmDeleteStillCaptureProfile(profile))
        {
            return;
        }

        ControlStillCaptureProfileDeleteOutcome outcome = _stillCaptureProfileWorkflowService.DeleteProfile(profile);
        _host.SetStatusText(outcome.StatusText);
    }

    /// <summary>
    /// Executes one saved still-capture profile using its stored mode and delay together.
    /// </summary>
    /// <param name="profile">Profile to execute.</param>
    public async Task ExecuteProfileAsync(StillCaptureProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Rejects a second request while one is pending or while recording, so overlapping
        // captures are never sent.
        if (_host.IsCaptureRequestInProgress || _host.IsMotionRecording)
        {
            return;
        }

        // The in-progress flag is set before any await and cleared in finally, so a failed request
        // cannot leave the controller locked.
        _host.IsCaptureRequestInProgress = true;
        try
        {
            ControlCaptureDispatchPlan dispatchPlan = _workflowService.CreateStillCaptureProfilePlan(profile);
            _host.SetStatusText(dispatchPlan.StatusText);
            if (!dispatchPlan.ShouldDispatch)
            {
                return;
            }

            // Mode and delay both come from the saved profile, not from the current overlay
            // selection.
            await _captureHostClient.RequestCaptureAsync(profile.Mode, profile.DelaySeconds);
        }
        catch (Exception exception)
        {
            // Any failure, including one from building the plan, is reported as status text
            // instead of propagating to the discarded menu task.
            _host.SetStatusText("Could not contact Dallario.Capture: " + exception.Message);
        }
        finally
        {
            _host.IsCaptureRequestInProgress = false;
        }
    }

    private ContextMenu BuildStillCaptureProfilesMenu()
    {
        var menu = new ContextMenu
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false
        };

        // Save is always the first item, so the menu is usable even with no profiles.
        menu.Items.Add(CreateMenuItem("Save still profile...", SaveProfile));

        ControlStillCaptureProfileMenuState menuState = _stillCaptureProfileWorkflowService.CreateMenuState();
        if (!menuState.HasProfiles)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = "No profiles saved yet",
                IsEnabled = false
            });

            return menu;
        }

        menu.Items.Add(new Separator());
        foreach (ControlStillCaptureProfileMenuEntry entry in menuState.ApplyEntries)
        {
            // The task is discarded deliberately; ExecuteProfileAsync catches its own errors and
            // reports them through status text.
            menu.Items.Add(CreateMenuItem(entry.Header, () => _ = ExecuteProfileAsync(entry.Profile)));
        }

        var deleteMenu = new MenuItem
        {
            Header = "Delete profile"
        };

        foreach (StillCaptureProfile profile in menuState.DeleteEntries)
        {
            // Each delete item captures its own loop variable, so every item deletes the profile
            // it was built for.
            deleteMenu.Items.Add(CreateMenuItem(profile.Name, () => DeleteProfile(profile)));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(deleteMenu);

        return menu;
    }

    private static MenuItem CreateMenuItem(string header, Action callback)
    {
        var item = new MenuItem
        {
            Header = header
        };

        // Wraps the callback so menu items ignore the click sender and event arguments.
        item.Click += (_, _) => callback();
        return item;
    }
}

/// <summary>
/// Seed state passed to the still-capture profile dialog.
/// </summary>
/// <param name="InitialMode">Mode selected in the control overlay.</param>
/// <param name="InitialDelaySeconds">Delay selected in the control overlay.</param>
/// <param name="InitialName">Suggested profile name.</param>
internal sealed record ControlStillCaptureProfileDialogSeed(
    CaptureMode InitialMode,
    int InitialDelaySeconds,
    string InitialName);

/// <summary>
/// Result returned by the still-capture profile dialog.
/// </summary>
/// <param name="ProfileName">Editable profile name entered by the caller.</param>
/// <param name="SelectedMode">Mode the caller wants to snapshot into the new profile.</param>
/// <param name="SelectedDelaySeconds">Delay the caller wants to snapshot into the new profile.</param>
internal sealed record ControlStillCaptureProfileDialogResult(
    string ProfileName,
    CaptureMode SelectedMode,
    int SelectedDelaySeconds);
