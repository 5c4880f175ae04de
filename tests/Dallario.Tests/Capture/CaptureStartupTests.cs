/*
 * Runs CaptureAppLifecycle.RunPrimaryStartupAsync with a SingleInstanceStartupCoordinator whose
 * callbacks all append to one list. The asserted list is therefore the exact order of startup
 * steps. A primary instance builds and shows its window before acting on the launch arguments. A
 * second launch forwards its arguments to the existing primary and shuts down.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Capture;

public sealed class CaptureStartupTests
{
    [Fact]
    public async Task Primary_start_runs_window_server_show_cleanup_then_arguments()
    {
        var calls = new List<string>();
        var started = await RunStartupAsync(calls, isPrimary: true);

        Assert.True(started);
        // Ownership is checked first. The primary server starts after the window is made main and
        // before it is shown, and deferred cleanup runs before the launch arguments are processed.
        Assert.Equal(
            ["ownership", "base", "window", "main", "server", "show", "cleanup", "args --capture region"],
            calls);
    }

    [Fact]
    public async Task Second_launch_forwards_its_arguments_and_creates_no_window()
    {
        var calls = new List<string>();
        var started = await RunStartupAsync(calls, isPrimary: false);

        Assert.False(started);
        // The forward is answered Accepted, so the second instance shuts down and the startup
        // reports false.
        Assert.Equal(["ownership", "forward --capture region", "shutdown"], calls);
    }

    private static Task<bool> RunStartupAsync(List<string> calls, bool isPrimary)
    {
        var coordinator = new SingleInstanceStartupCoordinator(
            hostDisplayName: "Capture host",
            existingPrimaryDisplayName: "existing primary capture host",
            isPrimaryInstance: () =>
            {
                calls.Add("ownership");
                return isPrimary;
            },
            dispatchToExistingPrimaryAsync: args =>
            {
                calls.Add("forward " + string.Join(' ', args));
                return Task.FromResult(new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.Accepted));
            },
            requestPrimaryShutdownAsync: () => throw new InvalidOperationException("No takeover expected."),
            waitForPrimaryOwnershipAsync: _ => throw new InvalidOperationException("No takeover expected."),
            tryForceTerminateBlockingPrimaryAsync: null,
            logInfo: _ => { },
            logError: _ => { });

        return CaptureAppLifecycle.RunPrimaryStartupAsync(
            ["--capture", "region"],
            coordinator,
            TimeSpan.FromSeconds(1),
            shutdown: () => calls.Add("shutdown"),
            startDeferredMotionExportCleanup: () => calls.Add("cleanup"),
            runBaseStartup: () => calls.Add("base"),
            createWindow: () =>
            {
                calls.Add("window");
                // The window is a plain string; the lifecycle only hands it on to the later
                // callbacks.
                return "resident window";
            },
            setMainWindow: _ => calls.Add("main"),
            startPrimaryServer: _ => calls.Add("server"),
            showWindow: _ => calls.Add("show"),
            processLaunchArgsAsync: (_, args) =>
            {
                calls.Add("args " + string.Join(' ', args));
                return Task.CompletedTask;
            });
    }
}
