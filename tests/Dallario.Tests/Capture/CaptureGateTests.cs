/*
 * Tests two resident-capture rules: still and motion captures go through one shared gate, and a
 * capture refused for want of a licence stays pending and is not replayed when sign-in gives no
 * licence. The access test drives ResidentDesktopAccessWorkflowService through AccessHost.
 * AccessHost records each host call by name in Calls, so the asserted lists fix both which calls
 * happen and their order. It also keeps every replayed intent in Replayed.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Capture;

public sealed class CaptureGateTests
{
    [Fact]
    public void Still_and_motion_captures_share_one_gate_until_it_is_completed()
    {
        var log = new List<string>();
        // The gate reports through the log callback. Here that is List.Add, so log.Count counts
        // the entries it writes.
        var gate = new ResidentCaptureGateService(log.Add);

        Assert.True(gate.TryBeginStillCapture(CaptureMode.Region));
        Assert.False(gate.TryBeginMotionCapture());
        Assert.False(gate.TryBeginStillCapture(CaptureMode.Fullscreen));
        // One granted begin followed by two refused ones leaves exactly two log entries.
        Assert.Equal(2, log.Count);

        // Complete releases the gate, so the next begin is granted even when it is of the other
        // kind.
        gate.Complete();
        Assert.True(gate.TryBeginMotionCapture());
    }

    [Fact]
    public async Task Unlicensed_capture_is_refused_and_kept_when_sign_in_brings_no_licence()
    {
        var host = new AccessHost();
        var workflow = new ResidentDesktopAccessWorkflowService(
            new DesktopAuthStatePresentationService(),
            new DesktopAccessStatePresentationService(),
            host,
            _ => { },
            (_, _) => { });
        // The pending region capture that the workflow would replay once access is gained.
        var intent = new PendingAccessIntent(PendingAccessIntentKind.RegionCapture, 3, null, null);

        Assert.False(await workflow.EnsureLicensedForCaptureOperationsAsync("Region capture", intent));
        // The refusal dispatches the auth, licence and access statuses in that order, then opens
        // the control window and shows one info message. It starts no sign-in by itself.
        Assert.Equal(["auth", "license", "access", "open control", "info"], host.Calls);

        // Sign-in succeeds but the backend refuses the device licence: nothing is replayed.
        host.Calls.Clear();
        // The fake's sign-in switches _auth to authenticated, but its activation returns
        // ActivationDenied. The workflow therefore still has no licence, and the intent kept from
        // the refused capture must stay unreplayed.
        await workflow.StartSignInAsync();
        Assert.Contains("sign in", host.Calls);
        Assert.Contains("activate", host.Calls);
        Assert.Empty(host.Replayed);
    }

    private sealed class AccessHost : IResidentDesktopAccessWorkflowHost
    {
        private readonly DesktopLicenseStatePresentationService _licenses = new();
        /// <summary>
        /// Starts unauthenticated; only RequestSignInAsync changes it.
        /// </summary>
        private DesktopAuthStateSnapshot _auth = new DesktopAuthStatePresentationService().CreateUnauthenticated();

        public List<string> Calls { get; } = [];
        public List<PendingAccessIntent> Replayed { get; } = [];

        public DesktopAuthStateSnapshot ResolveCurrentAuthState() => _auth;

        /// <summary>
        /// Every licence lookup gives a failed state, before and after sign-in alike.
        /// </summary>
        public DesktopLicenseStateSnapshot ResolveCurrentLicenseState() => _licenses.CreateFailed("No licence is installed.");

        public Task<DesktopAuthStateSnapshot> RequestSignInAsync(CancellationToken cancellationToken)
        {
            Calls.Add("sign in");
            _auth = new DesktopAuthStatePresentationService().CreateAuthenticated(new DesktopAuthSession(
                "dst_test", "user_test", "Test account", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddHours(1)));
            return Task.FromResult(_auth);
        }

        public Task<DesktopAuthStateSnapshot> RequestLogoutAsync(CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No logout expected.");

        public Task<DesktopLicenseStateSnapshot> RequestLicenseActivationAsync(CancellationToken cancellationToken)
        {
            Calls.Add("activate");
            return Task.FromResult(_licenses.CreatePolicyDecision(DesktopLicenseStatus.ActivationDenied));
        }

        public Task DispatchAuthStatusAsync(DesktopAuthStateSnapshot state) => Record("auth");

        public Task DispatchLicenseStatusAsync(DesktopLicenseStateSnapshot state) => Record("license");

        public Task DispatchAccessStatusAsync(DesktopAccessStateSnapshot state) => Record("access");

        public Task OpenControlAsync() => Record("open control");

        public Task ReplayPendingAccessIntentAsync(PendingAccessIntent intent)
        {
            Replayed.Add(intent);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ignores title and message and records only that an info message was shown.
        /// </summary>
        public void ShowInfo(string title, string message) => Calls.Add("info");

        private Task Record(string call)
        {
            Calls.Add(call);
            return Task.CompletedTask;
        }
    }
}
