/*
 * Drives ControlDesktopAccessWorkflowService with status strings as the capture host reports them.
 * Each step then reads the UI state or the action plan. Status words are matched regardless of
 * case. A revoked licence turns the sign-in action into logout-then-sign-in. The opening-browser
 * state survives routine licence reports but ends when a report closes the browser flow.
 */
namespace Dallario.Tests.Control;

/// <summary>
/// The status reports Dallario.Capture sends (--auth-status, --license-status) drive the header,
/// the access overlay and the sign-in button's action; capture stays blocked throughout.
/// </summary>
public sealed class ControlDesktopAccessTests
{
    [Fact]
    public void Access_display_and_sign_in_action_follow_the_status_reports()
    {
        var access = new ControlDesktopAccessWorkflowService();
        // Before any report arrives, the overlay shows a checking title and capture is blocked.
        var ui = access.CreateUiState();
        Assert.True(ui.ShowAccessOverlay);
        Assert.Equal("Checking your Dallario access", ui.AccessOverlayTitle);
        Assert.True(ui.BlocksCaptureActions);

        access.ApplyAuthStatus("unauthenticated", null, null);
        Assert.Equal("Sign in to use Dallario", access.CreateUiState().AccessOverlayTitle);
        Assert.Equal(ControlDesktopAccessActionKind.StartSignIn, access.CreateAuthActionPlan().Kind);

        // Signed in without a licence: the retry action opens browser sign-in again.
        access.ApplyAuthStatus("AUTHENTICATED", "bob", null);
        access.ApplyLicenseStatus("license-missing", null);
        ui = access.CreateUiState();
        Assert.Equal("Signed in as bob.", ui.AuthStatusMessage);
        Assert.Equal("Try again", ui.AuthActionLabel);
        Assert.Equal(ControlDesktopAccessActionKind.StartSignIn, access.CreateAuthActionPlan().Kind);
        Assert.True(access.BlocksCaptureActions);

        // A revoked licence offers another account: sign out first, then sign in.
        access.ApplyLicenseStatus("revoked", "License blocked: Seat removed");
        ui = access.CreateUiState();
        Assert.Equal("This Windows profile no longer has access", ui.AccessOverlayTitle);
        Assert.Equal("Seat removed", ui.CaptureBlockingMessage);
        var plan = access.CreateAuthActionPlan();
        Assert.Equal(ControlDesktopAccessActionKind.LogoutThenStartSignIn, plan.Kind);
        Assert.Equal("Signing out before opening browser sign-in...", plan.InterimAuthStatusMessage);

        // A failed logout shows "Logout failed: " followed by the reason and switches the overlay
        // to the could-not-verify title, while capture stays blocked.
        access.ApplyAuthActionFailure(ControlDesktopAccessActionKind.Logout, "pipe closed");
        ui = access.CreateUiState();
        Assert.Equal("Logout failed: pipe closed", ui.AuthStatusMessage);
        Assert.Equal("Dallario could not verify access", ui.AccessOverlayTitle);
        Assert.True(ui.BlocksCaptureActions);
    }

    [Fact]
    public void Browser_sign_in_state_outlives_routine_refreshes_only()
    {
        var access = new ControlDesktopAccessWorkflowService();
        access.ApplyAuthStatus("unauthenticated", null, null);
        access.ApplyLicenseStatus("license-missing", null);
        access.ApplyOpeningBrowserState();

        // A repeat of the same licence-missing report keeps the grace state active.
        access.ApplyLicenseStatus("license-missing", null);
        Assert.True(access.IsOpeningBrowserGraceStateActive);
        access.AdvanceOpeningBrowserStateAfterGracePeriod();
        // Once the grace period is over, a signed-out user is told to continue in the browser.
        Assert.Equal("Continue in your browser", access.CreateUiState().AccessOverlayTitle);

        var signedIn = new ControlDesktopAccessWorkflowService();
        signedIn.ApplyAuthStatus("authenticated", "bob", null);
        signedIn.ApplyLicenseStatus("license-missing", null);
        signedIn.ApplyOpeningBrowserState();
        signedIn.AdvanceOpeningBrowserStateAfterGracePeriod();
        var ui = signedIn.CreateUiState();
        // A signed-in user instead sees "Finishing setup", and the overlay offers no close action.
        Assert.Equal("Finishing setup", ui.AccessOverlayTitle);
        Assert.False(ui.ShowAccessOverlayCloseAction);

        // A status that ends the browser flow replaces the opening-browser state.
        var revoked = new ControlDesktopAccessWorkflowService();
        revoked.ApplyAuthStatus("authenticated", "bob", null);
        revoked.ApplyOpeningBrowserState();
        // A revoked licence ends the opening-browser state at once, without waiting for the grace
        // period.
        revoked.ApplyLicenseStatus("revoked", null);
        Assert.False(revoked.IsOpeningBrowserGraceStateActive);
        Assert.Equal("This Windows profile no longer has access", revoked.CreateUiState().AccessOverlayTitle);
    }
}
