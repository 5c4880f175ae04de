/*
 * Drives ControlAppLifecycle.RunPrimaryStartupAsync with callbacks that only append a name to a
 * shared list, so each test can assert the exact order of the startup steps. A coordinator whose
 * primary check returns true makes the run the primary host. With false it forwards the arguments
 * through the dispatch callback, which reports Accepted. The last test checks that a startup
 * failure still yields exit code -1 when logging throws, and that exit disposes before it logs.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Control;

public sealed class ControlStartupTests
{
    /// <summary>
    /// Window double that writes the warm-start hooks into the same list as the lifecycle steps, so
    /// their place among the other calls shows up in the assertions.
    /// </summary>
    private sealed class RecordingWindow(List<string> calls) : IWarmStartWindowHost
    {
        public void PrepareWarmStartLaunch() => calls.Add("prepare");

        public void FinalizeWarmStartLaunch() => calls.Add("finalize");
    }

    /// <summary>
    /// The constructor arguments are positional. Only the primary check and the forwarder matter to
    /// these tests; the other dispatch and wait callbacks report PrimaryUnavailable or false, and
    /// the last two do nothing.
    /// </summary>
    private static SingleInstanceStartupCoordinator CreateCoordinator(bool isPrimary, List<string> calls) =>
        new(
            "Control host",
            "existing primary control host",
            () => isPrimary,
            args =>
            {
                calls.Add("forward:" + string.Join(' ', args));
                return Task.FromResult(new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.Accepted));
            },
            () => Task.FromResult(new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.PrimaryUnavailable)),
            _ => Task.FromResult(false),
            null,
            _ => { },
            _ => { });

    /// <summary>
    /// Each lambda maps one lifecycle hook to the name it records. The 10 ms TimeSpan keeps any
    /// timed wait in the run short.
    /// </summary>
    private static Task<bool> RunAsync(SingleInstanceStartupCoordinator coordinator, IReadOnlyList<string> args, List<string> calls) =>
        ControlAppLifecycle.RunPrimaryStartupAsync(
            args,
            coordinator,
            TimeSpan.FromMilliseconds(10),
            () => calls.Add("shutdown"),
            () => calls.Add("base"),
            new WarmStartWindowRoutingService(),
            () =>
            {
                calls.Add("create");
                return new RecordingWindow(calls);
            },
            _ => calls.Add("setMain"),
            _ => calls.Add("server"),
            _ => calls.Add("show"),
            _ =>
            {
                calls.Add("deferredLoad");
                return Task.CompletedTask;
            },
            (_, launchArgs) =>
            {
                calls.Add("args:" + string.Join(' ', launchArgs));
                return Task.CompletedTask;
            },
            () => calls.Add("cleanup"),
            _ => { });

    [Fact]
    public async Task Primary_startup_runs_every_step_in_order()
    {
        var calls = new List<string>();

        var started = await RunAsync(CreateCoordinator(isPrimary: true, calls), [], calls);

        Assert.True(started);
        // Cleanup runs after Show but before the deferred load, and argument handling comes last;
        // with no arguments it records "args:" with nothing after it.
        Assert.Equal(["base", "create", "setMain", "server", "show", "cleanup", "deferredLoad", "args:"], calls);

        // A warm-start launch prepares the window before it becomes main and hides it after Show.
        calls.Clear();
        // --prepare-launch is the argument that turns on the warm-start path.
        await RunAsync(CreateCoordinator(isPrimary: true, calls), ["--prepare-launch"], calls);
        Assert.Equal(
            ["base", "create", "prepare", "setMain", "server", "show", "finalize", "cleanup", "deferredLoad", "args:--prepare-launch"],
            calls);
    }

    [Fact]
    public async Task Second_launch_forwards_its_arguments_and_creates_no_window()
    {
        var calls = new List<string>();

        // As a secondary instance the run forwards --shutdown and then shuts itself down. Base,
        // create and every later step are skipped, and the call returns false.
        var started = await RunAsync(CreateCoordinator(isPrimary: false, calls), ["--shutdown"], calls);

        Assert.False(started);
        Assert.Equal(["forward:--shutdown", "shutdown"], calls);
    }

    [Fact]
    public void Startup_failure_and_exit_end_the_process()
    {
        int? exitCode = null;
        // The logging callback throws, which shows that the exit callback is still reached with -1
        // after logging fails.
        ControlAppLifecycle.HandleStartupFailure(
            new InvalidOperationException("channel stamp missing"),
            (_, _) => throw new IOException("log file locked"),
            code => exitCode = code);
        Assert.Equal(-1, exitCode);

        var calls = new List<string>();
        // HandleExit disposes the resource it is given first, then logs the exit code.
        ControlAppLifecycle.HandleExit(new DisposeRecorder(calls), 0, message => calls.Add(message));
        Assert.Equal(["dispose", "Control host exit. ApplicationExitCode=0"], calls);
    }

    private sealed class DisposeRecorder(List<string> calls) : IDisposable
    {
        public void Dispose() => calls.Add("dispose");
    }
}
