/*
 * Starts the capture host as a WPF app that lets only one primary instance run, then shows a
 * resident capture window. App builds the single-instance IPC service and a startup coordinator
 * from delegates, and OnStartup logs runtime details, attaches exception and exit handlers, and
 * passes every side effect to CaptureAppLifecycle as a delegate. CaptureAppLifecycle fixes the
 * order: the ownership check (shutting down on failure), base startup, window creation,
 * main-window assignment, pipe server, show, background cleanup of stale motion exports, and
 * finally the launch arguments. On exit the IPC service is disposed.
 */
using Dallario.Services;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;

namespace Dallario;

[ExcludeFromCodeCoverage(
    Justification = "Thin WPF application entry point; startup orchestration is covered through CaptureAppLifecycle.")]
public partial class App : Application
{
    /// <summary>
    /// Shared by the coordinator lambdas, the primary pipe server started for the window, the
    /// startup log line and the Exit handler that disposes it.
    /// </summary>
    private readonly SingleInstanceIpcService _singleInstanceIpc;
    private readonly SingleInstanceStartupCoordinator _startupCoordinator;
    /// <summary>
    /// Handed through RunPrimaryStartupAsync to the coordinator's EnsurePrimaryOwnershipAsync along
    /// with the launch arguments.
    /// </summary>
    private static readonly TimeSpan PrimaryTakeoverTimeout = TimeSpan.FromSeconds(5);

    public App()
    {
        _singleInstanceIpc = new SingleInstanceIpcService("Dallario.Capture.Singleton", "Dallario.Capture.Pipe");
        // Each lambda reads _singleInstanceIpc only when the coordinator invokes it, so the
        // coordinator holds no IPC state of its own.
        _startupCoordinator = new SingleInstanceStartupCoordinator(
            hostDisplayName: "Capture host",
            existingPrimaryDisplayName: "existing primary capture host",
            isPrimaryInstance: () => _singleInstanceIpc.IsPrimaryInstance,
            dispatchToExistingPrimaryAsync: args => _singleInstanceIpc.SendArgumentsToPrimaryAsync(args),
            requestPrimaryShutdownAsync: () => _singleInstanceIpc.RequestPrimaryShutdownAsync(),
            waitForPrimaryOwnershipAsync: timeout => _singleInstanceIpc.WaitForPrimaryOwnershipAsync(timeout),
            tryForceTerminateBlockingPrimaryAsync: dispatchResult => _singleInstanceIpc.TryForceTerminateBlockingPrimaryAsync(dispatchResult),
            logInfo: message => RunLog.Info("App", message),
            logError: message => RunLog.Error("App", message));
    }

    /// <summary>
    /// Because this is async void, anything thrown after an await has no caller to reach, so the
    /// try/catch below routes every startup failure to HandleStartupFailure.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        try
        {
            var channel = new DallarioChannelService();
            // The lower-cased channel name is used only in the startup log line.
            var releaseChannel = channel.ResolveCurrentChannel().ToString().ToLowerInvariant();
            var authBaseUrl = new DesktopAuthBackendAuthorityService().ResolveBaseUri();

            RunLog.Initialize();
            RunLog.Info("App", $"Capture host startup. Channel={releaseChannel}; AuthBackendBaseUrl={authBaseUrl}; BaseDirectory={AppContext.BaseDirectory}; {_singleInstanceIpc.RuntimeIdentity.Describe()}; ScopedMutex={_singleInstanceIpc.ScopedMutexName}; ScopedPipe={_singleInstanceIpc.ScopedPipeName}");

            // These handlers are attached before RunPrimaryStartupAsync so that failures while
            // creating the window or processing arguments are logged too.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
            Exit += OnExit;

            // Shutdown is passed as the parameterless overload. The primary server marshals
            // arguments from later launches onto the UI thread with Dispatcher.InvokeAsync, and
            // Unwrap flattens the resulting Task<Task> so the returned task completes only after
            // the window has processed them.
            await CaptureAppLifecycle.RunPrimaryStartupAsync(
                e.Args,
                _startupCoordinator,
                PrimaryTakeoverTimeout,
                Shutdown,
                () => CaptureAppLifecycle.StartDeferredMotionExportCleanup(
                    cleanupStaleTemporaryExports: maxAge => MotionMp4ExportService.CleanupStaleTemporaryExports(maxAge),
                    logInfo: message => RunLog.Info("App", message),
                    logError: (message, error) => RunLog.Error("App", message, error)),
                () => base.OnStartup(e),
                createWindow: () => new ResidentCaptureWindow(),
                setMainWindow: window => MainWindow = window,
                startPrimaryServer: window => _singleInstanceIpc.StartPrimaryServer(args =>
                    Dispatcher.InvokeAsync(() => window.ProcessCommandLineArgsAsync(args)).Task.Unwrap()),
                showWindow: window => window.Show(),
                processLaunchArgsAsync: (window, args) => window.ProcessCommandLineArgsAsync(args));
        }
        catch (Exception ex)
        {
            // Logs the failure and then shuts down with exit code -1.
            CaptureAppLifecycle.HandleStartupFailure(
                ex,
                logError: (message, exception) => RunLog.Error("App", message, exception),
                shutdown: Shutdown);
        }
    }

    /// <summary>
    /// Only logs; e.Handled is left unchanged.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        => CaptureAppLifecycle.HandleDispatcherUnhandledException(e.Exception, (message, ex) => RunLog.Error("App", message, ex));

    /// <summary>
    /// ExceptionObject is cast with as, so a thrown object that is not an Exception reaches the
    /// logger as null.
    /// </summary>
    private void OnCurrentDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
        => CaptureAppLifecycle.HandleCurrentDomainUnhandledException(
            e.IsTerminating,
            e.ExceptionObject as Exception,
            (message, ex) => RunLog.Error("App", message, ex));

    private void OnTaskSchedulerUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        => CaptureAppLifecycle.HandleTaskSchedulerUnobservedTaskException(e.Exception, (message, ex) => RunLog.Error("App", message, ex));

    private void OnExit(object sender, ExitEventArgs e)
        => CaptureAppLifecycle.HandleExit(_singleInstanceIpc, e.ApplicationExitCode, message => RunLog.Info("App", message));
}

/// <summary>
/// Takes all WPF and IPC work as delegates, which lets the startup sequence run without a real
/// Application or window.
/// </summary>
internal static class CaptureAppLifecycle
{
    /// <summary>
    /// Returns false when another instance kept ownership and shutdown was requested, and true once
    /// the window is shown and the launch arguments have been processed.
    /// </summary>
    public static async Task<bool> RunPrimaryStartupAsync<TWindow>(
        IReadOnlyList<string> args,
        SingleInstanceStartupCoordinator startupCoordinator,
        TimeSpan primaryTakeoverTimeout,
        Action shutdown,
        Action startDeferredMotionExportCleanup,
        Action runBaseStartup,
        Func<TWindow> createWindow,
        Action<TWindow> setMainWindow,
        Action<TWindow> startPrimaryServer,
        Action<TWindow> showWindow,
        Func<TWindow, IReadOnlyList<string>, Task> processLaunchArgsAsync)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(startupCoordinator);
        ArgumentNullException.ThrowIfNull(shutdown);
        ArgumentNullException.ThrowIfNull(startDeferredMotionExportCleanup);
        ArgumentNullException.ThrowIfNull(runBaseStartup);
        ArgumentNullException.ThrowIfNull(createWindow);
        ArgumentNullException.ThrowIfNull(setMainWindow);
        ArgumentNullException.ThrowIfNull(startPrimaryServer);
        ArgumentNullException.ThrowIfNull(showWindow);
        ArgumentNullException.ThrowIfNull(processLaunchArgsAsync);

        // Returning here means a non-primary instance never runs base startup or creates a window.
        if (!await EnsurePrimaryOwnershipOrShutdownAsync(startupCoordinator, args, primaryTakeoverTimeout, shutdown))
        {
            return false;
        }

        runBaseStartup();

        var window = createWindow();
        setMainWindow(window);
        // The server starts after MainWindow is set and before Show, so arguments forwarded from
        // other launches always have a window to reach.
        startPrimaryServer(window);
        showWindow(window);
        // Runs after the window is shown, so the cleanup does not delay the first display.
        startDeferredMotionExportCleanup();

        // Launch arguments are processed last. An exception here propagates to OnStartup's catch,
        // although the window is already visible.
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

        if (await startupCoordinator.EnsurePrimaryOwnershipAsync(args, primaryTakeoverTimeout))
        {
            return true;
        }

        // shutdown is requested before false is returned, so callers only need to stop.
        shutdown();
        return false;
    }

    public static void CleanupStaleMotionExportDirectories(
        Action<string> logInfo,
        Func<TimeSpan, int> cleanupStaleTemporaryExports)
    {
        ArgumentNullException.ThrowIfNull(logInfo);
        ArgumentNullException.ThrowIfNull(cleanupStaleTemporaryExports);

        // The delegate returns how many folders it deleted. For example, 3 logs "Deleted 3 stale
        // temporary motion-export folder(s)", while 0 logs nothing.
        var removed = cleanupStaleTemporaryExports(MotionMp4ExportService.DefaultTemporaryExportMaxAge);
        if (removed > 0)
        {
            logInfo($"Deleted {removed} stale temporary motion-export folder(s) on startup.");
        }
    }

    public static void StartDeferredMotionExportCleanup(
        Func<TimeSpan, int> cleanupStaleTemporaryExports,
        Action<string> logInfo,
        Action<string, Exception> logError)
    {
        // Fire-and-forget on the thread pool. The task is discarded, so
        // RunDeferredMotionExportCleanupAsync catches its own cleanup failures.
        _ = Task.Run(() => RunDeferredMotionExportCleanupAsync(cleanupStaleTemporaryExports, logInfo, logError));
    }

    /// <summary>
    /// The work runs synchronously and the method returns an already completed task, so the
    /// thread-pool thread from Task.Run is what keeps it off the UI thread.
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
            CleanupStaleMotionExportDirectories(logInfo, cleanupStaleTemporaryExports);
        }
        catch (Exception ex)
        {
            // The failure is logged and not rethrown, so a failed cleanup never affects the
            // running host.
            logError("Capture-host deferred motion-export cleanup failed.", ex);
        }

        return Task.CompletedTask;
    }

    public static void HandleDispatcherUnhandledException(Exception exception, Action<string, Exception> logError)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(logError);
        logError("Capture-host dispatcher unhandled exception.", exception);
    }

    public static void HandleCurrentDomainUnhandledException(bool isTerminating, Exception? exception, Action<string, Exception> logError)
    {
        ArgumentNullException.ThrowIfNull(logError);
        // The null-forgiving operator only silences the compiler, and the logger receives null
        // when the thrown object was not an Exception.
        logError($"Capture-host AppDomain unhandled exception. IsTerminating={isTerminating}.", exception!);
    }

    public static void HandleTaskSchedulerUnobservedTaskException(Exception exception, Action<string, Exception> logError)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(logError);
        logError("Capture-host TaskScheduler unobserved task exception.", exception);
    }

    public static void HandleExit(IDisposable singleInstanceIpc, int applicationExitCode, Action<string> logInfo)
    {
        ArgumentNullException.ThrowIfNull(singleInstanceIpc);
        ArgumentNullException.ThrowIfNull(logInfo);
        // The IPC service is disposed first, then the exit code is logged.
        singleInstanceIpc.Dispose();
        logInfo($"Capture host exit. ApplicationExitCode={applicationExitCode}");
    }

    public static void HandleStartupFailure(Exception exception, Action<string, Exception> logError, Action<int> shutdown)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(logError);
        ArgumentNullException.ThrowIfNull(shutdown);

        // A failure inside the logger is swallowed so that shutdown(-1) still runs.
        try
        {
            logError("Capture host startup failed.", exception);
        }
        catch
        {
        }

        shutdown(-1);
    }
}
