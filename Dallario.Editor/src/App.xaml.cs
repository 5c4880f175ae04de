/*
 * Editor start-up for a WPF application that runs as a single instance, using a named mutex and
 * pipe through SingleInstanceIpcService. OnStartup resolves the release channel, initialises
 * RunLog, reads any runtime directory overrides and hooks the global exception and exit handlers.
 * It then passes all sequencing to EditorAppLifecycle.RunPrimaryStartupAsync as a set of
 * callbacks. The one IPC service instance is shared by the startup coordinator's delegates, the
 * primary pipe server started for the main window, and the exit handler.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dallario.Services;

namespace Dallario
{
    /// <summary>
    /// Interaction logic for App.xaml.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Thin WPF application entry point; startup orchestration is covered through EditorAppLifecycle.")]
    public partial class App : Application
    {
        /// <summary>
        /// Passed to RunPrimaryStartupAsync as the time limit for taking over from an existing
        /// primary instance.
        /// </summary>
        private static readonly TimeSpan PrimaryTakeoverTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The base mutex and pipe names; the service exposes scoped variants (ScopedMutexName,
        /// ScopedPipeName), which are logged at startup.
        /// </summary>
        private readonly SingleInstanceIpcService _singleInstanceIpc = new SingleInstanceIpcService(
            "Dallario.Editor.Singleton",
            "Dallario.Editor.Pipe");
        private readonly SingleInstanceStartupCoordinator _startupCoordinator;
        private readonly WarmStartWindowRoutingService _warmStartWindowRoutingService = new();

        public App()
        {
            // The coordinator gets delegates instead of the service itself. The lambdas capture
            // _singleInstanceIpc, which its field initializer has already assigned before this
            // constructor body runs.
            _startupCoordinator = new SingleInstanceStartupCoordinator(
                "Editor",
                "existing primary editor host",
                () => _singleInstanceIpc.IsPrimaryInstance,
                args => _singleInstanceIpc.SendArgumentsToPrimaryAsync(args),
                () => _singleInstanceIpc.RequestPrimaryShutdownAsync(),
                timeout => _singleInstanceIpc.WaitForPrimaryOwnershipAsync(timeout),
                dispatchResult => _singleInstanceIpc.TryForceTerminateBlockingPrimaryAsync(dispatchResult),
                message => RunLog.Info("App", message),
                message => RunLog.Error("App", message));
        }

        /// <summary>
        /// The method is async void, so any exception after the first await reaches only this
        /// try/catch; the catch below sends every startup failure to HandleStartupFailure.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                var channel = new DallarioChannelService().ResolveCurrentChannel();
                string channelName = channel.ToString().ToLowerInvariant();
                // Logging is set up here, before the first RunLog.Info call; the channel lookup
                // above comes first only because its name goes into that first message.
                RunLog.Initialize();
                RunLog.Info(
                    "App",
                    $"Editor startup. Channel={channelName}; BaseDirectory={AppContext.BaseDirectory}; {_singleInstanceIpc.RuntimeIdentity.Describe()}; ScopedMutex={_singleInstanceIpc.ScopedMutexName}; ScopedPipe={_singleInstanceIpc.ScopedPipeName}");

                var runtimeStateOverrides = new EditorRuntimeStateOverrideService().Resolve();
                if (runtimeStateOverrides.HasAnyOverride)
                    RunLog.Info(
                        "App",
                        $"Editor startup using runtime state overrides. StillSession={runtimeStateOverrides.StillSessionDirectoryOverride}; RecentWorkspace={runtimeStateOverrides.RecentWorkspaceDirectoryOverride}; Hotkeys={runtimeStateOverrides.HotkeySettingsDirectoryOverride}");

                // These handlers are attached before the main window exists, so failures during
                // window construction and deferred loading still get logged.
                DispatcherUnhandledException += OnDispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
                TaskScheduler.UnobservedTaskException += OnTaskSchedulerUnobservedTaskException;
                Exit += OnExit;

                // base.OnStartup, Shutdown and the window factory are passed as delegates, so the
                // lifecycle decides whether and when each one runs. The MainWindow is built only
                // when the factory is invoked. Arguments with no matching override are passed as
                // null.
                await EditorAppLifecycle.RunPrimaryStartupAsync(
                    e.Args,
                    _startupCoordinator,
                    PrimaryTakeoverTimeout,
                    Shutdown,
                    () => base.OnStartup(e),
                    _warmStartWindowRoutingService,
                    () => new MainWindow(
                        null,
                        null,
                        runtimeStateOverrides.HotkeySettingsDirectoryOverride,
                        runtimeStateOverrides.StillSessionDirectoryOverride,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        runtimeStateOverrides.CustomAnnotationStyleDirectoryOverride,
                        runtimeStateOverrides.EditorWindowPlacementDirectoryOverride,
                        null,
                        runtimeStateOverrides.RecentWorkspaceDirectoryOverride,
                        runtimeStateOverrides.CaptureReviewCheckpointPreferenceDirectoryOverride),
                    window => MainWindow = window,
                    window =>
                    {
                        // Launch arguments from later instances come in on the pipe server and are
                        // marshalled to the UI dispatcher. InvokeAsync returns a task wrapping the
                        // window's task, and Unwrap flattens it so the sender waits until
                        // processing of the arguments has completed.
                        _singleInstanceIpc.StartPrimaryServer(args =>
                            Dispatcher.InvokeAsync(() => window.ProcessLaunchArgumentsAsync(args)).Task.Unwrap());
                    },
                    window => window.Show(),
                    window => window.RunDeferredStartupLoadAsync(),
                    (window, args) => window.ProcessLaunchArgumentsAsync(args),
                    () => EditorAppLifecycle.StartDeferredMotionExportCleanup(
                        maxAge => MotionMp4ExportService.CleanupStaleTemporaryExports(maxAge),
                        message => RunLog.Info("App", message),
                        (message, error) => RunLog.Error("App", message, error)),
                    message => RunLog.Info("App", message));
            }
            catch (Exception ex)
            {
                // Shutdown is handed over so the failure handler can end the application after
                // logging.
                EditorAppLifecycle.HandleStartupFailure(
                    ex,
                    (message, error) => RunLog.Error("App", message, error),
                    Shutdown);
            }
        }

        private void OnDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            EditorAppLifecycle.HandleDispatcherUnhandledException(
                e.Exception,
                (message, error) => RunLog.Error("App", message, error));
        }

        private void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and may not be an Exception; in that case the
            // `as` cast passes null.
            EditorAppLifecycle.HandleCurrentDomainUnhandledException(
                e.IsTerminating,
                e.ExceptionObject as Exception,
                (message, error) => RunLog.Error("App", message, error));
        }

        private void OnTaskSchedulerUnobservedTaskException(
            object sender,
            UnobservedTaskExceptionEventArgs e)
        {
            EditorAppLifecycle.HandleTaskSchedulerUnobservedTaskException(
                e.Exception,
                (message, error) => RunLog.Error("App", message, error));
        }

        private void OnExit(object sender, ExitEventArgs e)
        {
            // The IPC service and the exit code are handed to the lifecycle's exit handling, with
            // RunLog.Info as its logger.
            EditorAppLifecycle.HandleExit(
                _singleInstanceIpc,
                e.ApplicationExitCode,
                message => RunLog.Info("App", message));
        }
    }
}
