/*
 * Starts the WPF control host, wires single-instance IPC into startup, and passes its startup,
 * exception and exit events to ControlAppLifecycle. The constructor builds a
 * SingleInstanceStartupCoordinator from delegates over the IPC service. Through them the
 * coordinator can check primary status, forward arguments, and request or force takeover of a
 * running primary without knowing the IPC type. OnStartup resolves the channel, starts logging,
 * and hooks the exception and exit handlers. It then gives ControlAppLifecycle the factories and
 * callbacks that create, show and load the ControlWindow. On exit, the IPC service and the exit
 * code go to ControlAppLifecycle.HandleExit.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using Dallario.Services;

namespace Dallario;

[ExcludeFromCodeCoverage(Justification = "Thin WPF application entry point; startup orchestration is covered through ControlAppLifecycle.")]
public partial class App
{
    /// <summary>
    /// Upper bound handed to RunPrimaryStartupAsync for taking over from an existing primary
    /// instance.
    /// </summary>
    private static readonly TimeSpan PrimaryTakeoverTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Base names for the mutex and pipe; the service derives scoped names from them, and the
    /// startup log records those.
    /// </summary>
    private readonly SingleInstanceIpcService _singleInstanceIpc = new("Dallario.Control.Singleton", "Dallario.Control.Pipe");
    private readonly SingleInstanceStartupCoordinator _startupCoordinator;
    private readonly WarmStartWindowRoutingService _warmStartWindowRoutingService = new();

    public App()
    {
        // The two labels are only text for the coordinator's messages, and each delegate forwards
        // straight to the IPC service or to RunLog.
        _startupCoordinator = new SingleInstanceStartupCoordinator(
            "Control host",
            "existing primary control host",
            () => _singleInstanceIpc.IsPrimaryInstance,
            args => _singleInstanceIpc.SendArgumentsToPrimaryAsync(args),
            () => _singleInstanceIpc.RequestPrimaryShutdownAsync(),
            timeout => _singleInstanceIpc.WaitForPrimaryOwnershipAsync(timeout),
            dispatchResult => _singleInstanceIpc.TryForceTerminateBlockingPrimaryAsync(dispatchResult),
            message => RunLog.Info(nameof(App), message),
            message => RunLog.Error(nameof(App), message));
    }

    /// <summary>
    /// Because this method is async void, nothing awaits it. The catch below is therefore where
    /// startup failures, including those thrown after the await, are logged and turned into
    /// Shutdown.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        try
        {
            var resolvedChannel = new DallarioChannelService().ResolveCurrentChannel();
            var resolvedChannelLabel = resolvedChannel.ToString().ToLowerInvariant();
            RunLog.Initialize();
            RunLog.Info(
                nameof(App),
                $"Control host startup. Channel={resolvedChannelLabel}; BaseDirectory={AppContext.BaseDirectory}; {_singleInstanceIpc.RuntimeIdentity.Describe()}; ScopedMutex={_singleInstanceIpc.ScopedMutexName}; ScopedPipe={_singleInstanceIpc.ScopedPipeName}");
            // Subscribed before the awaited startup, so failures raised while the window is built
            // and loaded are already logged.
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
            Exit += OnExit;

            await ControlAppLifecycle.RunPrimaryStartupAsync(
                e.Args,
                _startupCoordinator,
                PrimaryTakeoverTimeout,
                Shutdown,
                () => base.OnStartup(e),
                _warmStartWindowRoutingService,
                () => new ControlWindow(),
                window => MainWindow = window,
                window => _singleInstanceIpc.StartPrimaryServer(args =>
                    Dispatcher.InvokeAsync(() => window.ProcessLaunchArgumentsAsync(args)).Task.Unwrap()),
                window => window.Show(),
                window => window.RunDeferredStartupLoadAsync(),
                (window, args) => window.ProcessLaunchArgumentsAsync(args),
                () => ControlAppLifecycle.StartDeferredMotionExportCleanup(
                    maxAge => MotionMp4ExportService.CleanupStaleTemporaryExports(maxAge),
                    message => RunLog.Info(nameof(App), message),
                    (message, error) => RunLog.Error(nameof(App), message, error)),
                message => RunLog.Info(nameof(App), message));
        }
        catch (Exception ex)
        {
            ControlAppLifecycle.HandleStartupFailure(
                ex,
                (message, error) => RunLog.Error(nameof(App), message, error),
                Shutdown);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ControlAppLifecycle.HandleDispatcherUnhandledException(
            e.Exception,
            (message, error) => RunLog.Error(nameof(App), message, error));
    }

    private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The `as` cast yields null when the thrown object is not an Exception, and the handler
        // still receives IsTerminating.
        ControlAppLifecycle.HandleCurrentDomainUnhandledException(
            e.IsTerminating,
            e.ExceptionObject as Exception,
            (message, error) => RunLog.Error(nameof(App), message, error));
    }

    private void OnTaskSchedulerUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        ControlAppLifecycle.HandleTaskSchedulerUnobservedTaskException(
            e.Exception,
            (message, error) => RunLog.Error(nameof(App), message, error));
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        ControlAppLifecycle.HandleExit(
            _singleInstanceIpc,
            e.ApplicationExitCode,
            message => RunLog.Info(nameof(App), message));
    }
}
