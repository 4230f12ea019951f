/*
 * Frames IPC messages over a stream. The factory wraps each connection's stream in a
 * WorkerIpcProtocol, which writes a 12-byte header (payload length, message type, request id)
 * before each payload and reads frames back the same way. A read that fails because the stream
 * ended, broke or was disposed surfaces as IpcConnectionDroppedException. A length outside 0 to 16
 * MiB raises IpcProtocolException. WorkerIpcProtocolWriter lets one write at a time reach the
 * protocol, so frames written through it don't interleave on the stream.
 */
using System.Buffers.Binary;
using ZenmeBex.Ipc.Exceptions;

namespace ZenmeBex.Ipc.Common;

/// <summary>Reads and writes the messages of one connection.</summary>
public interface IWorkerIpcProtocol
{
    /// <summary>Throws <see cref="IpcConnectionDroppedException"/> when the peer has closed the connection.</summary>
    Task<IpcMessage> ReadMessageAsync(CancellationToken cancellationToken = default);

    Task WriteMessageAsync(IpcMessage message, CancellationToken cancellationToken = default);
}

public interface IWorkerIpcProtocolFactory
{
    IWorkerIpcProtocol CreateProtocol(Stream stream);
}

public sealed class WorkerIpcProtocolFactory : IWorkerIpcProtocolFactory
{
    public IWorkerIpcProtocol CreateProtocol(Stream stream) => new WorkerIpcProtocol(stream);
}

/// <summary>
/// Frames each message as a 12-byte little-endian header (payload length, type, request id)
/// followed by the payload.
/// </summary>
public sealed class WorkerIpcProtocol(Stream stream) : IWorkerIpcProtocol
{
    private const int HeaderLength = 12;
    /// <summary>
    /// Upper bound of 16 MiB on a payload. A header announcing more, or a negative length, is
    /// rejected before the payload buffer is allocated, so a corrupt header can't cause a huge
    /// allocation.
    /// </summary>
    private const int MaxPayloadLength = 16 * 1024 * 1024;

    public async Task<IpcMessage> ReadMessageAsync(CancellationToken cancellationToken = default)
    {
        var header = new byte[HeaderLength];
        await ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        // Header layout: bytes 0-3 are the payload length, 4-7 the message type and 8-11 the
        // request id, all little-endian. A 5-byte payload of type 2 with id 7 begins 05 00 00 00
        // 02 00 00 00 07 00 00 00.
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 0 or > MaxPayloadLength)
            throw new IpcProtocolException($"Invalid IPC payload length {length}");

        var payload = new byte[length];
        await ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return new IpcMessage((IpcMessageType)BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)),
            BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8)), payload);
    }

    public async Task WriteMessageAsync(IpcMessage message, CancellationToken cancellationToken = default)
    {
        // Header and payload are built into one buffer and sent in a single write followed by a
        // flush, so the whole frame is pushed to the peer at once.
        var frame = new byte[HeaderLength + message.Payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, message.Payload.Length);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), (int)message.Type);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), message.RequestId);
        message.Payload.CopyTo(frame, HeaderLength);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task ReadExactlyAsync(byte[] buffer, CancellationToken cancellationToken)
    {
        try
        {
            // Either fills the whole buffer or throws, for example EndOfStreamException when the
            // peer closes in the middle of a frame. A zero-length payload reads nothing.
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
        {
            throw new IpcConnectionDroppedException(ex);
        }
    }
}

/// <summary>Writes the messages of one connection, one at a time.</summary>
public sealed class WorkerIpcProtocolWriter(IWorkerIpcProtocol protocol)
{
    /// <summary>
    /// Single-permit semaphore, so only one write through this writer runs at a time. The wait
    /// honours cancellation, and the Release in finally frees the permit even when the write
    /// throws.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task WriteMessageAsync(IpcMessage message, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await protocol.WriteMessageAsync(message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }
}
