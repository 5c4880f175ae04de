using System.Diagnostics;
using System.IO.Pipes;
using Dallario.Models;

namespace Dallario.Services;

/// <summary>
/// Reaches a peer program: its arguments go to the peer's primary over its pipe, and when none
/// answers the peer's executable is started from this program's folder with them.
/// </summary>
public sealed class HostProcessClientService
{
    private const int ConnectTimeoutMilliseconds = 1000;
    private static readonly TimeSpan ExchangeTimeout = TimeSpan.FromSeconds(5);

    private readonly string _scopedPipeName;
    private readonly string _executablePath;
    private readonly HostRuntimeIdentity _runtimeIdentity;

    /// <summary>
    /// Takes the bare pipe name and scopes it as the peer's server does, so both meet in any scope.
    /// </summary>
    public HostProcessClientService(
        string pipeName,
        string executableName,
        string? executableDirectory = null,
        HostRuntimeIdentity? runtimeIdentity = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableName);

        _runtimeIdentity = runtimeIdentity ?? new HostRuntimeIdentityService().Resolve();
        _scopedPipeName = HostNames.CreateScopedPipeName(pipeName, _runtimeIdentity.ScopeToken);
        _executablePath = Path.Combine(executableDirectory ?? AppContext.BaseDirectory, executableName);
    }

    public Task DispatchAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        return DispatchWithOutcomeAsync(args, cancellationToken);
    }

    /// <summary>
    /// An incompatible primary is asked to shut down before the executable is started; the started
    /// process waits for the mutex through its own startup coordinator. Throws when the executable
    /// cannot be started.
    /// </summary>
    public async Task<HostProcessDispatchOutcome> DispatchWithOutcomeAsync(
        IReadOnlyList<string> args,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(args);

        var result = await ExchangeAsync(SingleInstanceIpcRequestKind.Dispatch, args, cancellationToken);
        if (result.Status == SingleInstanceDispatchStatus.Accepted)
        {
            return HostProcessDispatchOutcome.ReusedExistingPrimary;
        }

        if (result.Status == SingleInstanceDispatchStatus.IncompatiblePeer)
        {
            await RequestShutdownAsync(cancellationToken);
        }

        var startInfo = new ProcessStartInfo(_executablePath) { UseShellExecute = false };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException($"Could not start '{_executablePath}'.");
        return result.Status == SingleInstanceDispatchStatus.IncompatiblePeer
            ? HostProcessDispatchOutcome.StartedAfterPeerShutdown
            : HostProcessDispatchOutcome.StartedNewProcess;
    }

    /// <summary>
    /// Delivers the arguments only to a running, compatible primary; never starts a process.
    /// </summary>
    public async Task<bool> TrySendAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(args);

        var result = await ExchangeAsync(SingleInstanceIpcRequestKind.Dispatch, args, cancellationToken);
        return result.Status == SingleInstanceDispatchStatus.Accepted;
    }

    /// <summary>
    /// Asks a running primary to shut down; it receives the request as "--shutdown". Never starts
    /// a process.
    /// </summary>
    public Task<SingleInstanceDispatchResult> RequestShutdownAsync(CancellationToken cancellationToken = default)
    {
        return ExchangeAsync(SingleInstanceIpcRequestKind.Shutdown, [], cancellationToken);
    }

    private Task<SingleInstanceDispatchResult> ExchangeAsync(
        SingleInstanceIpcRequestKind kind,
        IReadOnlyList<string> args,
        CancellationToken cancellationToken) =>
        ExchangeAsync(_scopedPipeName, _runtimeIdentity, kind, args, cancellationToken);

    /// <summary>
    /// One framed request and its framed reply. No listener, no reply in time or a broken pipe all
    /// give PrimaryUnavailable; only the caller's own cancellation is thrown.
    /// </summary>
    internal static async Task<SingleInstanceDispatchResult> ExchangeAsync(
        string scopedPipeName,
        HostRuntimeIdentity runtimeIdentity,
        SingleInstanceIpcRequestKind kind,
        IReadOnlyList<string> args,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var client = SingleInstanceIpcProtocol.CreateClientStream(scopedPipeName, PipeDirection.InOut);
            await client.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken);

            using var exchangeTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            exchangeTimeout.CancelAfter(ExchangeTimeout);
            var request = new SingleInstanceIpcRequest(
                kind,
                runtimeIdentity.ProtocolVersion,
                runtimeIdentity.DeploymentStamp,
                args.ToArray());
            await SingleInstanceIpcProtocol.WriteFramedMessageAsync(client, request, exchangeTimeout.Token);
            var response = await SingleInstanceIpcProtocol.ReadFramedMessageAsync<SingleInstanceIpcResponse>(
                client,
                exchangeTimeout.Token);
            return response?.ToDispatchResult() ?? new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.PrimaryUnavailable);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new SingleInstanceDispatchResult(SingleInstanceDispatchStatus.PrimaryUnavailable);
        }
    }
}
