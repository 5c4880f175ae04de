/*
 * Checks the text tokens that carry licence and access states between processes, and the order of
 * rules that turns sign-in and licence state into an access state. Every enum value must survive
 * the round trip through CreateStatusToken and CreateFromLaunchStatus, except the screen-recording
 * access states. The last test shows that sign-in problems take precedence over licence reasons,
 * and that once signed in, the licence reason chooses the kind.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Licensing;

public sealed class StatusTokenTests
{
    [Fact]
    public void License_status_tokens_round_trip_and_only_allowed_states_permit_startup()
    {
        var service = new DesktopLicenseStatePresentationService();
        foreach (var status in Enum.GetValues<DesktopLicenseStatus>())
        {
            var snapshot = service.CreateFromLaunchStatus(service.CreateStatusToken(status), null);

            Assert.Equal(status, snapshot.Status);
            // Only Allowed and RefreshDue permit startup; every other status blocks it.
            Assert.Equal(status is DesktopLicenseStatus.Allowed or DesktopLicenseStatus.RefreshDue, snapshot.AllowsStartup);
            Assert.Equal(status == DesktopLicenseStatus.RefreshDue, snapshot.IsRefreshDue);
        }

        // Token matching is exact: a leading space gives Unknown, which blocks startup.
        Assert.Equal(DesktopLicenseStatus.Unknown, service.CreateFromLaunchStatus(" allowed", null).Status);
        Assert.False(service.CreateFromLaunchStatus(" allowed", null).AllowsStartup);
        // A policy decision cannot be built for Allowed; the call throws ArgumentException.
        Assert.Throws<ArgumentException>(() => service.CreatePolicyDecision(DesktopLicenseStatus.Allowed));
    }

    [Fact]
    public void Access_status_tokens_round_trip_and_blocked_states_show_the_overlay()
    {
        var service = new DesktopAccessStatePresentationService();
        foreach (var kind in Enum.GetValues<DesktopAccessStateKind>())
        {
            var snapshot = service.CreateFromLaunchStatus(service.CreateStatusToken(kind), null);

            // No screen-recording state has a token yet: those travel as "unknown".
            var expected = kind.ToString().StartsWith("ScreenRecording", StringComparison.Ordinal) ? DesktopAccessStateKind.Unknown : kind;
            Assert.Equal(expected, snapshot.Kind);
            Assert.Equal(expected != DesktopAccessStateKind.Ready, snapshot.BlocksStartup);
            // The overlay shows exactly when startup is blocked.
            Assert.Equal(snapshot.BlocksStartup, snapshot.ShowOverlay);
        }
    }

    [Fact]
    public void Access_state_follows_sign_in_before_licence_reasons()
    {
        var auth = new DesktopAuthStatePresentationService();
        var license = new DesktopLicenseStatePresentationService();
        var access = new DesktopAccessStatePresentationService();
        var untrusted = license.CreateFromLaunchStatus("untrusted-signing-key", null);

        // Sign-in state is checked first: while authentication is still in progress, the
        // untrusted-key licence reason is ignored.
        Assert.Equal(DesktopAccessStateKind.BrowserInProgress, access.CreateForCurrentState(auth.CreateAuthenticating(), untrusted).Kind);
        Assert.Equal(DesktopAccessStateKind.SignInRequired, access.CreateForCurrentState(auth.CreateUnauthenticated(), license.CreatePolicyDecision(DesktopLicenseStatus.Revoked)).Kind);
        Assert.Equal(DesktopAccessStateKind.SignInRequired, access.CreateForCurrentState(auth.CreateExpired(), untrusted).Kind);
        Assert.Equal(DesktopAccessStateKind.SignInRequired, access.CreateForCurrentState(auth.CreateFailed("Sign-in failed: offline"), untrusted).Kind);

        var signedIn = new DesktopAuthStateSnapshot(DesktopAuthStatus.Authenticated, "Signed in.", "Local stand-in account");
        // Once signed in, the licence decides the kind. An activation denial with a device-limit
        // message maps to DeviceLimitReached, and an untrusted key maps to ActivationFailed.
        Assert.Equal(
            DesktopAccessStateKind.DeviceLimitReached,
            access.CreateForCurrentState(signedIn, license.CreatePolicyDecision(DesktopLicenseStatus.ActivationDenied, "License blocked: device limit reached")).Kind);
        Assert.Equal(DesktopAccessStateKind.ActivationFailed, access.CreateForCurrentState(signedIn, untrusted).Kind);
    }
}
