using Dallario.Services;

namespace Dallario;

/// <summary>
/// Startup, crash and exit steps for the control host, with all app-specific work passed in as
/// delegates.
/// </summary>
internal static class ControlAppLifecycle
{
    public static async Task<bool> RunPrimaryStartupAsync<TWindow>(
        IReadOnlyList<string> args,
        SingleInstanceStartupCoordinator startupCoordinator,
        TimeSpan primaryTakeoverTimeout,
        Action shutdown,
        Action runBaseStartup,
        WarmStartWindowRoutingService warmStartWindowRoutingService,
        Func<TWindow> createWindow,
        Action<TWindow> setMainWindow,
        Action<TWindow> startPrimaryServer,
        Action<TWindow> showWindow,
        Func<TWindow, Task> runPostShowStartupAsync,
        Func<TWindow, IReadOnlyList<string>, Task> processLaunchArgsAsync,
        Action startDeferredMotionExportCleanup,
        Action<string> logInfo)
        where TWindow : IWarmStartWindowHost
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(startupCoordinator);
        ArgumentNullException.ThrowIfNull(shutdown);
        ArgumentNullException.ThrowIfNull(runBaseStartup);
        ArgumentNullException.ThrowIfNull(warmStartWindowRoutingService);
        ArgumentNullException.ThrowIfNull(createWindow);
        ArgumentNullException.ThrowIfNull(setMainWindow);
        ArgumentNullException.ThrowIfNull(startPrimaryServer);
        ArgumentNullException.ThrowIfNull(showWindow);
        ArgumentNullException.ThrowIfNull(runPostShowStartupAsync);
        ArgumentNullException.ThrowIfNull(processLaunchArgsAsync);
        ArgumentNullException.ThrowIfNull(startDeferredMotionExportCleanup);
        ArgumentNullException.ThrowIfNull(logInfo);

        // When another instance keeps or takes primary ownership, shutdown has already been
        // requested and nothing else in startup runs, including base startup.
        if (!await EnsurePrimaryOwnershipOrShutdownAsync(startupCoordinator, args, primaryTakeoverTimeout, shutdown))
        {
            return false;
        }

        runBaseStartup();

        // The warm-start decision is taken from the launch arguments before the window is created,
        // so it cannot depend on window state.
        var warmStartDecision = PrepareWarmStartWindow(args, warmStartWindowRoutingService);
        var window = createWindow();
        ApplyPreparedWarmStart(warmStartDecision, warmStartWindowRoutingService, window, logInfo);
        setMainWindow(window);
        // The primary server starts before the window is shown, so it already has the window when
        // requests from later instances arrive.
        startPrimaryServer(window);
        showWindow(window);
        // Finalizing hides a warm-start window only after it has been shown once and loaded.
        FinalizePreparedWarmStart(warmStartDecision, warmStartWindowRoutingService, window);

        // Cleanup is queued before the awaited post-show steps, so slow startup work does not hold
        // it back.
        startDeferredMotionExportCleanup();

        await runPostShowStartupAsync(window);
        // Launch arguments are processed last, after the deferred load has completed.
        await processLaunchArgsAsync(window, args);

        return true;
    }

    public static async Task<bool> EnsurePrimaryOwnershipOrShutdownAsync(
        SingleInstanceStartupCoordinator startupCoordinator,
        IReadOnlyList<string> args,
        TimeSpan primaryTakeoverTimeout,
        Action shutdown)
    {
        ArgumentNullException.ThrowIfNull(startupCoordinator);
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(shutdown);

        var primaryOwnershipReady = await startupCoordinator.EnsurePrimaryOwnershipAsync(args, primaryTakeoverTimeout);
        if (primaryOwnershipReady)
        {
            return true;
        }

        shutdown();
        return false;
    }

    public static WarmStartWindowRoutingDecision PrepareWarmStartWindow(
        IReadOnlyList<string> args,
        WarmStartWindowRoutingService warmStartWindowRoutingService)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(warmStartWindowRoutingService);
        return warmStartWindowRoutingService.CreateDecision(args);
    }

    public static void ApplyPreparedWarmStart(
        WarmStartWindowRoutingDecision decision,
        WarmStartWindowRoutingService warmStartWindowRoutingService,
        IWarmStartWindowHost window,
        Action<string> logInfo)
    {
        ArgumentNullException.ThrowIfNull(warmStartWindowRoutingService);
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(logInfo);
        warmStartWindowRoutingService.PrepareIfRequested(decision, window, logInfo, "Control");
    }

    public static void FinalizePreparedWarmStart(
        WarmStartWindowRoutingDecision decision,
        WarmStartWindowRoutingService warmStartWindowRoutingService,
        IWarmStartWindowHost window)
    {
        ArgumentNullException.ThrowIfNull(warmStartWindowRoutingService);
        ArgumentNullException.ThrowIfNull(window);
        warmStartWindowRoutingService.FinalizeIfRequested(decision, window);
    }

    public static void StartDeferredMotionExportCleanup(
        Func<TimeSpan, int> cleanupStaleTemporaryExports,
        Action<string> logInfo,
        Action<string, Exception> logError)
    {
        // Fire-and-forget: the task is discarded, so any failure is handled inside the cleanup
        // method itself.
        _ = Task.Run(() => RunDeferredMotionExportCleanupAsync(cleanupStaleTemporaryExports, logInfo, logError));
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; all exceptions from the cleanup delegate
    /// are logged and swallowed.
    /// </summary>
    public static Task RunDeferredMotionExportCleanupAsync(
        Func<TimeSpan, int> cleanupStaleTemporaryExports,
        Action<string> logInfo,
        Action<string, Exception> logError)
    {
        ArgumentNullException.ThrowIfNull(cleanupStaleTemporaryExports);
        ArgumentNullException.ThrowIfNull(logInfo);
        ArgumentNullException.ThrowIfNull(logError);

        try
        {
            var deleted = cleanupStaleTemporaryExports(MotionMp4ExportService.DefaultTemporaryExportMaxAge);
            if (deleted > 0)
            {
                logInfo($"Deleted {deleted} stale temporary motion-export folder(s) after control startup.");
            }
        }
        catch (Exception ex)
        {
            logError("Control deferred motion-export cleanup failed.", ex);
        }

        return Task.CompletedTask;
    }

    public static void HandleDispatcherUnhandledException(Exception exception, Action<string, Exception> logError)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(logError);

        logError("Control-host dispatcher unhandled exception.", exception);
    }

    /// <summary>
    /// The exception may be null here because the AppDomain event carries an object that need not
    /// be an Exception.
    /// </summary>
    public static void HandleCurrentDomainUnhandledException(bool isTerminating, Exception? exception, Action<string, Exception?> logError)
    {
        ArgumentNullException.ThrowIfNull(logError);

        logError($"Control-host AppDomain unhandled exception. IsTerminating={isTerminating}.", exception);
    }

    public static void HandleTaskSchedulerUnobservedTaskException(Exception? exception, Action<string, Exception?> logError)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(logError);

        logError("Control-host TaskScheduler unobserved task exception.", exception);
    }

    public static void HandleExit(IDisposable singleInstanceIpc, int applicationExitCode, Action<string> logInfo)
    {
        ArgumentNullException.ThrowIfNull(singleInstanceIpc);
        ArgumentNullException.ThrowIfNull(logInfo);

        // The single-instance channel is released before the exit is logged.
        singleInstanceIpc.Dispose();
        logInfo($"Control host exit. ApplicationExitCode={applicationExitCode}");
    }

    public static void HandleStartupFailure(Exception exception, Action<string, Exception> logError, Action<int> shutdown)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(logError);
        ArgumentNullException.ThrowIfNull(shutdown);

        // A failure while logging is swallowed so that shutdown with code -1 always follows.
        try
        {
            logError("Control host startup failed.", exception);
        }
        catch
        {
        }

        shutdown(-1);
    }
}
