/*
 * Keeps a small JSON record of which process holds the primary-instance role for one scope token
 * and pipe name, and uses it to decide whether a blocking owner may be killed. Each scope and pipe
 * pair gets its own file, named from a hash of the two. PublishCurrentOwner writes this process's
 * id, start time, identity and path. ClearCurrentOwner deletes the record only while it still
 * names this process. TryForceTerminateBlockingOwnerAsync reads another process's record, checks
 * the peer is incompatible and that the live process still matches it, then kills that process
 * tree and removes the record.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dallario.Models;

namespace Dallario.Services;

internal sealed class SingleInstancePrimaryOwnerService
{
    /// <summary>
    /// Supplies the scope token, deployment stamp and protocol version that are written into the
    /// record and compared against a peer's record.
    /// </summary>
    private readonly HostRuntimeIdentity _runtimeIdentity;
    private readonly string _recordFilePath;
    private readonly int _currentProcessId;
    private readonly long _currentProcessStartTimeUtcTicks;
    private readonly string? _currentProcessPath;
    /// <summary>
    /// Returns null when no process can be opened for the id; tests can pass their own factory
    /// instead of TryOpenTrackedProcess.
    /// </summary>
    private readonly Func<int, ITrackedProcess?> _openProcess;

    public SingleInstancePrimaryOwnerService(
        HostRuntimeIdentity runtimeIdentity,
        string scopedPipeName,
        string? rootPath = null,
        Func<int, ITrackedProcess?>? openProcess = null,
        int? currentProcessId = null,
        long? currentProcessStartTimeUtcTicks = null,
        string? currentProcessPath = null)
    {
        _runtimeIdentity = runtimeIdentity ?? throw new ArgumentNullException(nameof(runtimeIdentity));
        ArgumentException.ThrowIfNullOrWhiteSpace(scopedPipeName);

        // With no root given, records go under local application data; a relative root is resolved
        // against the current directory by GetFullPath.
        var normalizedRootPath = string.IsNullOrWhiteSpace(rootPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dallario", "runtime-identity", "primary-owners")
            : Path.GetFullPath(rootPath);
        // The SHA-256 hex string is 64 characters and only the first 24 are kept; changing either
        // the scope token or the pipe name gives a different file.
        var scopeFingerprint = ComputeStableToken(runtimeIdentity.ScopeToken + "|" + scopedPipeName, 24);
        _recordFilePath = Path.Combine(normalizedRootPath, scopeFingerprint + ".json");
        _openProcess = openProcess ?? TryOpenTrackedProcess;
        _currentProcessId = currentProcessId ?? Environment.ProcessId;
        // The start time is read once here; MatchesCurrentProcess pairs it with the process id
        // because an id alone can later belong to another process.
        _currentProcessStartTimeUtcTicks = currentProcessStartTimeUtcTicks
                                           ?? Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
        _currentProcessPath = currentProcessPath ?? Environment.ProcessPath;
    }

    public void PublishCurrentOwner()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_recordFilePath)!);

            var record = new PrimaryOwnerRecord(
                _currentProcessId,
                _currentProcessStartTimeUtcTicks,
                _runtimeIdentity.ScopeToken,
                _runtimeIdentity.DeploymentStamp,
                _runtimeIdentity.ProtocolVersion,
                _currentProcessPath);

            // The JSON goes to a temporary file that then replaces the record in one move, so
            // TryReadOwnerRecord does not meet a half-written file.
            var tempFilePath = _recordFilePath + ".tmp";
            File.WriteAllText(tempFilePath, JsonSerializer.Serialize(record));
            File.Move(tempFilePath, _recordFilePath, overwrite: true);
        }
        catch
        {
        }
    }

    public void ClearCurrentOwner()
    {
        try
        {
            // A missing or unreadable record gives null, and MatchesCurrentProcess then returns
            // false, so nothing is deleted; a record written by a newer owner is also left alone.
            var record = TryReadOwnerRecord();
            if (!MatchesCurrentProcess(record))
            {
                return;
            }

            TryDeleteOwnerRecord();
        }
        catch
        {
        }
    }

    public async Task<bool> TryForceTerminateBlockingOwnerAsync(
        SingleInstanceDispatchResult dispatchResult,
        CancellationToken cancellationToken = default)
    {
        // A missing record, or one naming this process, leaves nothing to terminate.
        var ownerRecord = TryReadOwnerRecord();
        if (ownerRecord is null || MatchesCurrentProcess(ownerRecord))
        {
            return false;
        }

        if (!ShouldForceTerminate(dispatchResult, ownerRecord))
        {
            return false;
        }

        // When the id no longer opens a process, the owner has exited and its record is stale.
        var process = _openProcess(ownerRecord.ProcessId);
        if (process is null)
        {
            TryDeleteOwnerRecord();
            return false;
        }

        // A different start time means the id now belongs to another process; the stale record is
        // removed and that process is not killed.
        if (process.StartTimeUtcTicks != ownerRecord.ProcessStartTimeUtcTicks)
        {
            TryDeleteOwnerRecord();
            return false;
        }

        // The path check runs only when both paths are known; on a mismatch the method returns
        // false and keeps the record.
        if (!string.IsNullOrWhiteSpace(ownerRecord.ExecutablePath)
            && !string.IsNullOrWhiteSpace(process.ExecutablePath)
            && !string.Equals(ownerRecord.ExecutablePath, process.ExecutablePath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // If cancellation ends the wait, the exception propagates and the record is not deleted.
        await process.KillAndWaitForExitAsync(entireProcessTree: true, cancellationToken);
        TryDeleteOwnerRecord();
        return true;
    }

    private bool MatchesCurrentProcess(PrimaryOwnerRecord? ownerRecord)
        => ownerRecord is not null
           && ownerRecord.ProcessId == _currentProcessId
           && ownerRecord.ProcessStartTimeUtcTicks == _currentProcessStartTimeUtcTicks;

    /// <summary>
    /// An IncompatiblePeer status is enough on its own; otherwise the peer is killed only when its
    /// record differs, for example protocol 2 against 3, or a deployment stamp that differs even in
    /// letter case.
    /// </summary>
    private bool ShouldForceTerminate(SingleInstanceDispatchResult dispatchResult, PrimaryOwnerRecord ownerRecord)
    {
        if (dispatchResult.Status == SingleInstanceDispatchStatus.IncompatiblePeer)
        {
            return true;
        }

        return ownerRecord.ProtocolVersion != _runtimeIdentity.ProtocolVersion
               || !string.Equals(ownerRecord.DeploymentStamp, _runtimeIdentity.DeploymentStamp, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null for a missing file, an I/O error or invalid JSON.
    /// </summary>
    private PrimaryOwnerRecord? TryReadOwnerRecord()
    {
        try
        {
            if (!File.Exists(_recordFilePath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<PrimaryOwnerRecord>(File.ReadAllText(_recordFilePath));
        }
        catch
        {
            return null;
        }
    }

    private void TryDeleteOwnerRecord()
    {
        try
        {
            if (File.Exists(_recordFilePath))
            {
                File.Delete(_recordFilePath);
            }
        }
        catch
        {
        }
    }

    private static string ComputeStableToken(string value, int length)
    {
        // For example, a 64-character digest with length 24 returns its first 24 lowercase hex
        // characters; a length above 64 returns the whole string.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        return hash[..Math.Min(length, hash.Length)];
    }

    private static ITrackedProcess? TryOpenTrackedProcess(int processId)
    {
        try
        {
            // GetProcessById throws when no process has the id; that becomes null, which the
            // caller reads as an exited owner.
            return new RuntimeTrackedProcess(Process.GetProcessById(processId));
        }
        catch
        {
            return null;
        }
    }

    private sealed record PrimaryOwnerRecord(
        int ProcessId,
        long ProcessStartTimeUtcTicks,
        string ScopeToken,
        string DeploymentStamp,
        int ProtocolVersion,
        string? ExecutablePath);

    private sealed class RuntimeTrackedProcess : ITrackedProcess
    {
        private readonly Process _process;

        public RuntimeTrackedProcess(Process process)
        {
            _process = process ?? throw new ArgumentNullException(nameof(process));
        }

        public int Id => _process.Id;

        /// <summary>
        /// Read live and converted to UTC, so it can be compared with the ticks stored in the
        /// record.
        /// </summary>
        public long StartTimeUtcTicks => _process.StartTime.ToUniversalTime().Ticks;

        public string? ExecutablePath
        {
            get
            {
                try
                {
                    // MainModule can throw for processes this one cannot inspect; null then makes
                    // the caller skip the path comparison.
                    return _process.MainModule?.FileName;
                }
                catch
                {
                    return null;
                }
            }
        }

        public async Task KillAndWaitForExitAsync(bool entireProcessTree, CancellationToken cancellationToken)
        {
            _process.Kill(entireProcessTree);
            await _process.WaitForExitAsync(cancellationToken);
            // The process handle is disposed only when both the kill and the wait complete without
            // an exception.
            _process.Dispose();
        }
    }
}
