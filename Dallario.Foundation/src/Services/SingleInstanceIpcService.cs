using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Channels;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Owns one program's single-instance mutex and pipe. The launch that holds the mutex is the
/// primary and serves the pipe; a later launch of the same scope sends its arguments there.
/// </summary>
public sealed class SingleInstanceIpcService : IDisposable
{
    private const string LogSource = nameof(SingleInstanceIpcService);
    /// <summary>
    /// A status message to an absent peer must fail fast, so the one-way send waits less.
    /// </summary>
    private const int SendConnectTimeoutMilliseconds = 300;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OwnershipPollInterval = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan FailedConnectionPause = TimeSpan.FromMilliseconds(100);

    private readonly Mutex _mutex;
    private readonly SingleInstancePrimaryOwnerService _ownerService;
    private readonly CancellationTokenSource _serverCancellation = new();
    private bool _disposed;

    public SingleInstanceIpcService(string singletonName, string pipeName)
    {
        RuntimeIdentity = new HostRuntimeIdentityService().Resolve();
        ScopedMutexName = HostNames.CreateScopedSingletonName(singletonName, RuntimeIdentity.ScopeToken);
        ScopedPipeName = HostNames.CreateScopedPipeName(pipeName, RuntimeIdentity.ScopeToken);

        _mutex = new Mutex(initiallyOwned: true, ScopedMutexName, out var createdNew);
        IsPrimaryInstance = createdNew;
        _ownerService = new SingleInstancePrimaryOwnerService(RuntimeIdentity, ScopedPipeName);
        if (IsPrimaryInstance)
        {
            _ownerService.PublishCurrentOwner();
        }
    }

    public HostRuntimeIdentity RuntimeIdentity { get; }

    public string ScopedMutexName { get; }

    public string ScopedPipeName { get; }

    /// <summary>
    /// True while this instance holds the mutex; it also tells Dispose to release it.
    /// </summary>
    public bool IsPrimaryInstance { get; private set; }

    public Task<SingleInstanceDispatchResult> SendArgumentsToPrimaryAsync(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return HostProcessClientService.ExchangeAsync(
            ScopedPipeName,
            RuntimeIdentity,
            SingleInstanceIpcRequestKind.Dispatch,
            args,
            CancellationToken.None);
    }

    public Task<SingleInstanceDispatchResult> RequestPrimaryShutdownAsync()
    {
        return HostProcessClientService.ExchangeAsync(
            ScopedPipeName,
            RuntimeIdentity,
            SingleInstanceIpcRequestKind.Shutdown,
            [],
            CancellationToken.None);
    }

    /// <summary>
    /// Polls the mutex until the timeout. A mutex belongs to the thread that took it, so the loop
    /// keeps the caller's context: the UI thread that waits here is the one that later disposes.
    /// </summary>
    public async Task<bool> WaitForPrimaryOwnershipAsync(TimeSpan timeout)
    {
        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            bool acquired;
            try
            {
                acquired = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner ended without releasing it; the mutex is ours all the same.
                acquired = true;
            }

            if (acquired)
            {
                IsPrimaryInstance = true;
                _ownerService.PublishCurrentOwner();
                return true;
            }

            if (elapsed.Elapsed >= timeout)
            {
                return false;
            }

            await Task.Delay(OwnershipPollInterval);
        }
    }

    public Task<bool> TryForceTerminateBlockingPrimaryAsync(SingleInstanceDispatchResult dispatchResult)
    {
        return _ownerService.TryForceTerminateBlockingOwnerAsync(dispatchResult);
    }

    /// <summary>
    /// Listens on the scoped pipe in the background. Received arguments are queued and handed to
    /// the handler in arrival order as soon as they arrive, without waiting for the previous call
    /// to finish, so a slow handler blocks neither the pipe nor the commands after it.
    /// </summary>
    public void StartPrimaryServer(Func<IReadOnlyList<string>, Task> onArgumentsReceived)
    {
        ArgumentNullException.ThrowIfNull(onArgumentsReceived);

        var queue = Channel.CreateUnbounded<IReadOnlyList<string>>(new UnboundedChannelOptions { SingleReader = true });
        var cancellationToken = _serverCancellation.Token;
        _ = Task.Run(() => RunHandlerLoopAsync(queue.Reader, onArgumentsReceived, cancellationToken));
        _ = Task.Run(() => RunAcceptLoopAsync(queue.Writer, cancellationToken));
    }

    /// <summary>
    /// One-way send in the legacy format (a JSON string array), for status messages to a peer that
    /// may not be running. Never starts a process; false means nobody listens.
    /// </summary>
    public static async Task<bool> SendArgumentsAsync(
        string pipeName,
        IReadOnlyList<string> args,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(args);
        var scopedPipeName = HostNames.CreateScopedPipeName(pipeName, new HostRuntimeIdentityService().Resolve().ScopeToken);

        try
        {
            await using var client = SingleInstanceIpcProtocol.CreateClientStream(scopedPipeName, PipeDirection.Out);
            await client.ConnectAsync(SendConnectTimeoutMilliseconds, cancellationToken);
            await JsonSerializer.SerializeAsync(client, args.ToArray(), cancellationToken: cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling ends the wait for a connection, and the listening pipe is disposed with it.
        _serverCancellation.Cancel();
        if (IsPrimaryInstance)
        {
            _ownerService.ClearCurrentOwner();
            _mutex.ReleaseMutex();
            IsPrimaryInstance = false;
        }

        _mutex.Dispose();
    }

    private async Task RunAcceptLoopAsync(ChannelWriter<IReadOnlyList<string>> queue, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // One pipe instance at a time; a fresh one is created for the next connection.
                await using var server = SingleInstanceIpcProtocol.CreateServerStream(ScopedPipeName);
                await server.WaitForConnectionAsync(cancellationToken);
                await HandleConnectionAsync(server, queue, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or OperationCanceledException)
            {
                // A failed connection affects only that connection; the loop goes on.
                RunLog.Error(LogSource, $"Single-instance connection on '{ScopedPipeName}' failed.", ex);
                await Task.Delay(FailedConnectionPause, CancellationToken.None);
            }
        }
    }

    private async Task HandleConnectionAsync(
        NamedPipeServerStream server,
        ChannelWriter<IReadOnlyList<string>> queue,
        CancellationToken cancellationToken)
    {
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        readTimeout.CancelAfter(ReadTimeout);
        var message = await SingleInstanceIpcProtocol.ReadIncomingMessageAsync(server, readTimeout.Token);
        if (message is null)
        {
            return;
        }

        // The legacy format has no reply.
        if (message.LegacyArguments is not null)
        {
            queue.TryWrite(message.LegacyArguments);
            return;
        }

        var request = message.Request!;
        var isCompatible = request.ProtocolVersion == RuntimeIdentity.ProtocolVersion
                           && string.Equals(request.DeploymentStamp, RuntimeIdentity.DeploymentStamp, StringComparison.Ordinal);
        // A shutdown request is accepted from any peer, incompatible ones included: that is how a
        // newer build takes over.
        var status = request.Kind switch
        {
            SingleInstanceIpcRequestKind.Shutdown => SingleInstanceDispatchStatus.ShutdownAccepted,
            SingleInstanceIpcRequestKind.Dispatch when !isCompatible => SingleInstanceDispatchStatus.IncompatiblePeer,
            _ => SingleInstanceDispatchStatus.Accepted
        };
        await SingleInstanceIpcProtocol.WriteFramedMessageAsync(
            server,
            new SingleInstanceIpcResponse(status, RuntimeIdentity.DeploymentStamp, RuntimeIdentity.ProtocolVersion),
            readTimeout.Token);

        if (request.Kind == SingleInstanceIpcRequestKind.Shutdown)
        {
            queue.TryWrite(["--shutdown"]);
        }
        else if (request.Kind == SingleInstanceIpcRequestKind.Dispatch && isCompatible)
        {
            queue.TryWrite(request.Arguments);
        }
    }

    private static async Task RunHandlerLoopAsync(
        ChannelReader<IReadOnlyList<string>> queue,
        Func<IReadOnlyList<string>, Task> onArgumentsReceived,
        CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var args in queue.ReadAllAsync(cancellationToken))
            {
                _ = HandleArgumentsAsync(args);
            }
        }
        catch (OperationCanceledException)
        {
        }

        async Task HandleArgumentsAsync(IReadOnlyList<string> args)
        {
            try
            {
                await onArgumentsReceived(args);
            }
            catch (Exception ex)
            {
                RunLog.Error(LogSource, "Handling forwarded arguments failed.", ex);
            }
        }
    }
}
