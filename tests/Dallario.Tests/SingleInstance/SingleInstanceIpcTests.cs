/*
 * Exercises single-instance hand-off: a second SingleInstanceIpcService defers to a running
 * primary through SingleInstanceStartupCoordinator. HostProcessClientService and the static sender
 * reach the primary's scoped pipe, and a peer with another protocol version triggers shutdown and
 * a fresh start. Commands reach the handler without waiting for earlier handlers to finish. Each
 * test uses names of its own and records what the primary's handler receives in a
 * BlockingCollection, waiting on it with a bounded timeout.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Dallario.Models;
using Dallario.Services;

namespace Dallario.Tests.SingleInstance;

public class SingleInstanceIpcTests
{
    /// <summary>
    /// Upper bound on each wait, so a lost message fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public void Second_launch_forwards_its_arguments_to_the_primary_and_exits()
    {
        RunOnOwnThread(() =>
        {
            var (singletonName, pipeName) = UniqueNames();
            var received = new BlockingCollection<IReadOnlyList<string>>();
            using var primary = StartPrimary(singletonName, pipeName, received);

            using var second = new SingleInstanceIpcService(singletonName, pipeName);
            // Each delegate routes one coordinator step to the second service; the last two
            // callbacks do nothing here.
            var coordinator = new SingleInstanceStartupCoordinator(
                "Test host",
                "existing primary test host",
                () => second.IsPrimaryInstance,
                args => second.SendArgumentsToPrimaryAsync(args),
                () => second.RequestPrimaryShutdownAsync(),
                timeout => second.WaitForPrimaryOwnershipAsync(timeout),
                result => second.TryForceTerminateBlockingPrimaryAsync(result),
                _ => { },
                _ => { });

            // False means this launch handed its arguments to the primary and should stop instead
            // of continuing its own startup.
            var continueStartup = coordinator
                .EnsurePrimaryOwnershipAsync(["--capture", "region", "--delay", "3"], Wait)
                .GetAwaiter().GetResult();

            Assert.True(primary.IsPrimaryInstance);
            Assert.False(second.IsPrimaryInstance);
            Assert.False(continueStartup);
            // The handler may run after the send returns, so the arguments are waited for instead
            // of read at once.
            Assert.True(received.TryTake(out var forwarded, Wait));
            Assert.Equal(["--capture", "region", "--delay", "3"], forwarded);
        });
    }

    [Fact]
    public void Peer_clients_reach_the_scoped_primary_only_when_it_runs_and_is_compatible()
    {
        RunOnOwnThread(() =>
        {
            var (singletonName, pipeName) = UniqueNames();
            var received = new BlockingCollection<IReadOnlyList<string>>();
            var client = new HostProcessClientService(pipeName, "unused.exe");

            // Nobody listens yet: both senders say so and start nothing.
            Assert.False(client.TrySendAsync(["--hide-for-capture"]).GetAwaiter().GetResult());
            Assert.False(SingleInstanceIpcService.SendArgumentsAsync(pipeName, ["--hide-for-capture"], CancellationToken.None).GetAwaiter().GetResult());

            using var primary = StartPrimary(singletonName, pipeName, received);

            // The test folder is not the default scope, so the server's names carry its token, and
            // clients given the bare name still meet it.
            Assert.NotEqual(pipeName, primary.ScopedPipeName);
            Assert.True(client.TrySendAsync(["--motion-recording-progress", "4", "500"]).GetAwaiter().GetResult());
            Assert.True(received.TryTake(out var sent, Wait));
            Assert.Equal(["--motion-recording-progress", "4", "500"], sent);
            Assert.True(SingleInstanceIpcService.SendArgumentsAsync(pipeName, ["--restore-after-capture"], CancellationToken.None).GetAwaiter().GetResult());
            Assert.True(received.TryTake(out var legacy, Wait));
            Assert.Equal(["--restore-after-capture"], legacy);

            // A shutdown request is answered with ShutdownAccepted and also reaches the handler as
            // a --shutdown argument.
            var shutdown = client.RequestShutdownAsync().GetAwaiter().GetResult();
            Assert.Equal(SingleInstanceDispatchStatus.ShutdownAccepted, shutdown.Status);
            Assert.True(received.TryTake(out var shutdownArgs, Wait));
            Assert.Equal(["--shutdown"], shutdownArgs);

            // A peer of another protocol version is answered as incompatible; its arguments are not
            // handed on: the client asks the primary to shut down, then starts its own executable
            // (here one that exits at once).
            var otherVersion = primary.RuntimeIdentity with { ProtocolVersion = primary.RuntimeIdentity.ProtocolVersion + 1 };
            // Picks an executable present on each platform so that the start step really launches
            // a process.
            var (exitingExecutable, executableDirectory) = OperatingSystem.IsWindows() ? ("hostname.exe", Environment.SystemDirectory) : ("true", "/bin");
            var olderClient = new HostProcessClientService(pipeName, exitingExecutable, executableDirectory, otherVersion);
            var outcome = olderClient.DispatchWithOutcomeAsync(["--capture", "region"]).GetAwaiter().GetResult();
            Assert.Equal(HostProcessDispatchOutcome.StartedAfterPeerShutdown, outcome);
            Assert.True(received.TryTake(out var incompatibleArgs, Wait));
            Assert.Equal(["--shutdown"], incompatibleArgs);
            // A short extra wait confirms that nothing after the shutdown, in particular the
            // --capture arguments, was delivered.
            Assert.False(received.TryTake(out _, TimeSpan.FromMilliseconds(300)));
        });
    }

    [Fact]
    public void A_second_dispatched_command_reaches_the_handler_while_the_first_handler_has_not_finished()
    {
        RunOnOwnThread(() =>
        {
            var (singletonName, pipeName) = UniqueNames();
            var received = new BlockingCollection<IReadOnlyList<string>>();
            var signInWaiting = new TaskCompletionSource();
            // The handler returns signInWaiting.Task, which stays incomplete, so the first
            // command's handler does not finish during the checks.
            using var primary = StartPrimary(singletonName, pipeName, received, signInWaiting.Task);
            var client = new HostProcessClientService(pipeName, "unused.exe");

            Assert.True(client.TrySendAsync(["--start-sign-in"]).GetAwaiter().GetResult());
            Assert.True(received.TryTake(out var first, Wait));
            Assert.True(client.TrySendAsync(["--report-auth-status"]).GetAwaiter().GetResult());
            Assert.True(received.TryTake(out var second, Wait));
            Assert.Equal(["--start-sign-in"], first);
            Assert.Equal(["--report-auth-status"], second);
            // The second command arrived while the first handler's task was still pending, so
            // dispatch does not await each handler before taking the next.
            Assert.False(signInWaiting.Task.IsCompleted);
            // Completes the held handler before the primary is disposed at the end of the lambda.
            signInWaiting.SetResult();
        });
    }

    private static SingleInstanceIpcService StartPrimary(
        string singletonName,
        string pipeName,
        BlockingCollection<IReadOnlyList<string>> received,
        Task? handled = null)
    {
        var primary = new SingleInstanceIpcService(singletonName, pipeName);
        // The handler queues each argument list and returns the supplied task, or a completed one
        // when none is given.
        primary.StartPrimaryServer(args =>
        {
            received.Add(args);
            return handled ?? Task.CompletedTask;
        });
        return primary;
    }

    private static (string SingletonName, string PipeName) UniqueNames()
    {
        // The "N" format gives 32 hex digits without hyphens; taking 12 of them keeps each test's
        // singleton and pipe names apart from other tests'.
        var id = Guid.NewGuid().ToString("N")[..12];
        return ($"Dallario.Test.{id}.Singleton", $"Dallario.Test.{id}.Pipe");
    }

    /// <summary>
    /// A mutex belongs to the thread that took it, so each test creates and disposes its instances
    /// on one thread of its own, without a synchronization context, blocking on each call.
    /// </summary>
    private static void RunOnOwnThread(Action body)
    {
        // Written on the worker thread and read only after Join returns, which orders the write
        // before the read.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                // Catching here keeps an assertion failure from escaping the worker thread, where
                // an unhandled exception would end the test process.
                failure = ex;
            }
        });
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            // Rethrows on the test thread with the original stack trace, so xUnit reports the real
            // failing assertion.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
