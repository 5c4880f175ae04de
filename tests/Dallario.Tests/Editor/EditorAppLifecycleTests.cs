/*
 * Runs EditorAppLifecycle.RunPrimaryStartupAsync with the same call-recording pattern used for the
 * Control host, checking that the editor keeps the same step order. A file path argument gives a
 * normal launch, and only --prepare-launch adds the prepare and finalize window hooks. A
 * non-primary instance forwards and shuts down before any start work, and a logger that throws
 * still lets a startup failure end with -1.
 */
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.Editor;

public sealed class EditorAppLifecycleTests
{
    private sealed class FakeWindow(List<string> steps) : IWarmStartWindowHost
    {
        public void PrepareWarmStartLaunch() => steps.Add("prepare");

        public void FinalizeWarmStartLaunch() => steps.Add("finalize");
    }

    /// <summary>
    /// Unlike the Control coordinator, the fourth dispatch callback here is also a function that
    /// returns false, not null.
    /// </summary>
    private static SingleInstanceStartupCoordinator CreateCoordinator(bool isPrimary, List<string> steps)
        => new(
            "Editor",
            "existing primary editor host",
            () => isPrimary,
            args =>
            {
                steps.Add("forward");
                return Task.FromResult(new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.Accepted));
            },
            () => Task.FromResult(new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.PrimaryUnavailable)),
            _ => Task.FromResult(false),
            _ => Task.FromResult(false),
            _ => { },
            _ => { });

    /// <summary>
    /// Each call builds a fresh step list, so the two runs in one test never mix. The one-second
    /// TimeSpan bounds any timed wait during the run.
    /// </summary>
    private static async Task<(bool Started, List<string> Steps)> StartAsync(bool isPrimary, params string[] args)
    {
        var steps = new List<string>();
        var started = await EditorAppLifecycle.RunPrimaryStartupAsync(
            args,
            CreateCoordinator(isPrimary, steps),
            TimeSpan.FromSeconds(1),
            () => steps.Add("shutdown"),
            () => steps.Add("base"),
            new WarmStartWindowRoutingService(),
            () =>
            {
                steps.Add("window");
                return new FakeWindow(steps);
            },
            _ => steps.Add("main"),
            _ => steps.Add("server"),
            _ => steps.Add("show"),
            _ =>
            {
                steps.Add("post-show");
                return Task.CompletedTask;
            },
            (_, launchArgs) =>
            {
                steps.Add("args:" + string.Join(' ', launchArgs));
                return Task.CompletedTask;
            },
            () => steps.Add("cleanup"),
            _ => { });
        return (started, steps);
    }

    [Fact]
    public async Task Startup_runs_each_step_in_order_warm_start_only_with_prepare_launch()
    {
        var (started, steps) = await StartAsync(isPrimary: true, "C:\\shots\\a.png");
        Assert.True(started);
        // The path reaches the argument handler unchanged, and that handler runs last, after
        // cleanup and the post-show task.
        Assert.Equal(["base", "window", "main", "server", "show", "cleanup", "post-show", "args:C:\\shots\\a.png"], steps);

        (started, steps) = await StartAsync(isPrimary: true, "--prepare-launch");
        Assert.True(started);
        // Prepare comes before the window becomes main, and finalize comes right after show.
        Assert.Equal(["base", "window", "prepare", "main", "server", "show", "finalize", "cleanup", "post-show", "args:--prepare-launch"], steps);
    }

    [Fact]
    public async Task Startup_forwarded_to_running_primary_shuts_down_before_any_start_work()
    {
        // --capture-canceled is forwarded rather than acted on here, so no window is created.
        var (started, steps) = await StartAsync(isPrimary: false, "--capture-canceled");

        Assert.False(started);
        Assert.Equal(["forward", "shutdown"], steps);
    }

    [Fact]
    public void Startup_failure_shuts_down_with_minus_one_even_when_logging_throws()
    {
        int? exitCode = null;

        EditorAppLifecycle.HandleStartupFailure(
            new InvalidOperationException("boom"),
            (_, _) => throw new IOException("log unavailable"),
            code => exitCode = code);

        // The exit callback still receives -1 even though the logging callback threw.
        Assert.Equal(-1, exitCode);
    }
}
