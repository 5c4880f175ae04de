/*
 * Frames the messages that pass between instances of the app over a named pipe limited to the
 * current user. Each framed message is the four ASCII bytes "SNX2", a little-endian 32-bit payload
 * length and then UTF-8 JSON. ReadIncomingMessageAsync also accepts an unframed JSON string array,
 * while ReadFramedMessageAsync accepts only framed data. WriteFramedMessageAsync produces the
 * framing that both readers expect, and all three share the one-megabyte payload cap. Truncated
 * input and non-positive lengths give null or default, but lengths over the cap throw.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Dallario.Models;

namespace Dallario.Services;

internal static class SingleInstanceIpcProtocol
{
    /// <summary>
    /// The cap is 1,048,576 bytes. The writer throws InvalidOperationException above it, and the
    /// readers throw InvalidDataException before they allocate.
    /// </summary>
    private const int MaxFramedPayloadBytes = 1024 * 1024;
    private static readonly byte[] FramedProtocolMagic = Encoding.ASCII.GetBytes("SNX2");

    public static async Task<SingleInstanceIncomingMessage?> ReadIncomingMessageAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var prefix = new byte[FramedProtocolMagic.Length];
        if (!await TryReadExactlyAsync(stream, prefix, cancellationToken))
        {
            return null;
        }

        // If the first four bytes differ from the magic, they are treated as the start of an
        // unframed JSON array.
        if (prefix.AsSpan().SequenceEqual(FramedProtocolMagic))
        {
            var lengthBytes = new byte[sizeof(int)];
            if (!await TryReadExactlyAsync(stream, lengthBytes, cancellationToken))
            {
                return null;
            }

            var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
            // A zero or negative length returns null instead of allocating. For example, bytes FF
            // FF FF FF read as -1.
            if (payloadLength <= 0)
            {
                return null;
            }

            // The length is checked before the buffer is allocated, so a large declared length
            // cannot force a large allocation.
            EnsurePayloadLengthIsAllowed(payloadLength);

            var payloadBytes = new byte[payloadLength];
            if (!await TryReadExactlyAsync(stream, payloadBytes, cancellationToken))
            {
                return null;
            }

            var framedRequest = JsonSerializer.Deserialize<SingleInstanceIpcRequest>(payloadBytes);
            return framedRequest is null
                ? null
                : SingleInstanceIncomingMessage.FromRequest(framedRequest);
        }

        using var legacyBuffer = new MemoryStream();
        // The prefix bytes are put back ahead of the rest of the stream, so the JSON array is
        // parsed whole.
        await legacyBuffer.WriteAsync(prefix, cancellationToken);
        // Reads until the peer ends the stream, so this path only completes once the sender closes
        // or disconnects.
        await stream.CopyToAsync(legacyBuffer, cancellationToken);
        var legacyArguments = JsonSerializer.Deserialize<string[]>(legacyBuffer.ToArray());
        return legacyArguments is null
            ? null
            : SingleInstanceIncomingMessage.FromLegacyArguments(legacyArguments);
    }

    public static async Task WriteFramedMessageAsync<T>(
        Stream stream,
        T message,
        CancellationToken cancellationToken)
    {
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(message);
        // Applies the same limit the readers enforce, so an oversize message is refused before any
        // bytes reach the stream.
        if (payloadBytes.Length > MaxFramedPayloadBytes)
        {
            throw new InvalidOperationException(
                $"IPC payload exceeded the maximum supported framed size of {MaxFramedPayloadBytes} bytes.");
        }

        var lengthBytes = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, payloadBytes.Length);

        await stream.WriteAsync(FramedProtocolMagic, cancellationToken);
        await stream.WriteAsync(lengthBytes, cancellationToken);
        await stream.WriteAsync(payloadBytes, cancellationToken);
        // Flushes so that the peer's exact-length reads can complete without waiting for more
        // data.
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<T?> ReadFramedMessageAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[FramedProtocolMagic.Length];
        if (!await TryReadExactlyAsync(stream, prefix, cancellationToken))
        {
            return default;
        }

        // Unlike ReadIncomingMessageAsync, there is no unframed fallback here. A mismatched prefix
        // returns default and leaves the rest of the stream unread.
        if (!prefix.AsSpan().SequenceEqual(FramedProtocolMagic))
        {
            return default;
        }

        var lengthBytes = new byte[sizeof(int)];
        if (!await TryReadExactlyAsync(stream, lengthBytes, cancellationToken))
        {
            return default;
        }

        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        if (payloadLength <= 0)
        {
            return default;
        }

        EnsurePayloadLengthIsAllowed(payloadLength);

        var payloadBytes = new byte[payloadLength];
        if (!await TryReadExactlyAsync(stream, payloadBytes, cancellationToken))
        {
            return default;
        }

        // Malformed JSON surfaces as a JsonException from the serializer instead of a default
        // result.
        return JsonSerializer.Deserialize<T>(payloadBytes);
    }

    public static NamedPipeClientStream CreateClientStream(string pipeName, PipeDirection direction)
    {
        // The server name "." means the local machine, and CurrentUserOnly limits connections to
        // pipes owned by the same user.
        return new NamedPipeClientStream(
            ".",
            pipeName,
            direction,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    public static NamedPipeServerStream CreateServerStream(string pipeName)
    {
        // Allows one server instance for this pipe name at a time, in byte mode for the stream
        // framing above.
        return new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    /// <summary>
    /// Loops because ReadAsync may return fewer bytes than requested. Returns false as soon as the
    /// stream ends early, and returns true immediately for an empty buffer.
    /// </summary>
    private static async Task<bool> TryReadExactlyAsync(
        Stream stream,
        byte[] buffer,
        CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var read = await stream.ReadAsync(
                buffer.AsMemory(totalRead, buffer.Length - totalRead),
                cancellationToken);
            if (read == 0)
            {
                return false;
            }

            totalRead += read;
        }

        return true;
    }

    private static void EnsurePayloadLengthIsAllowed(int payloadLength)
    {
        if (payloadLength > MaxFramedPayloadBytes)
        {
            throw new InvalidDataException(
                $"IPC framed payload length {payloadLength} exceeds the supported maximum of {MaxFramedPayloadBytes} bytes.");
        }
    }
}

/// <summary>
/// When built through its factories, exactly one of Request or LegacyArguments is set and the other
/// is null.
/// </summary>
internal sealed record SingleInstanceIncomingMessage(
    SingleInstanceIpcRequest? Request,
    IReadOnlyList<string>? LegacyArguments)
{
    public static SingleInstanceIncomingMessage FromRequest(SingleInstanceIpcRequest request)
    {
        return new SingleInstanceIncomingMessage(request, null);
    }

    public static SingleInstanceIncomingMessage FromLegacyArguments(IReadOnlyList<string> legacyArguments)
    {
        return new SingleInstanceIncomingMessage(null, legacyArguments);
    }
}

internal sealed record SingleInstanceIpcRequest(
    SingleInstanceIpcRequestKind Kind,
    int ProtocolVersion,
    string DeploymentStamp,
    string[] Arguments);

internal sealed record SingleInstanceIpcResponse(
    SingleInstanceDispatchStatus Status,
    string? PeerDeploymentStamp,
    int? PeerProtocolVersion)
{
    /// <summary>
    /// Carries the status and the peer's stamp and version into a dispatch result unchanged.
    /// </summary>
    public SingleInstanceDispatchResult ToDispatchResult()
    {
        return new SingleInstanceDispatchResult(Status, PeerDeploymentStamp, PeerProtocolVersion);
    }
}
