using System.Buffers;

namespace Dallario.Services;

/// <summary>
/// A byte array rented from a pool for one use. The array may be longer than Length; Dispose
/// returns it to the pool once, and later calls do nothing.
/// </summary>
internal sealed class RentedByteBuffer : IDisposable
{
    private readonly ArrayPool<byte> _pool;
    private byte[]? _buffer;

    public RentedByteBuffer(int length, ArrayPool<byte>? pool = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        _pool = pool ?? ArrayPool<byte>.Shared;
        _buffer = _pool.Rent(length);
        Length = length;
    }

    public byte[] Buffer => _buffer ?? throw new ObjectDisposedException(nameof(RentedByteBuffer));

    public int Length { get; }

    public void Dispose()
    {
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null)
        {
            _pool.Return(buffer);
        }
    }
}
