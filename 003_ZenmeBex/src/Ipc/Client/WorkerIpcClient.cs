/*
 * Opens a stream to the worker service over a Unix domain socket, whose path comes from
 * WorkerIpcConfiguration. Socket failures become IpcServerNotAvailableException, so callers see
 * one error when the worker isn't running.
 */
using System.Net.Sockets;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Exceptions;
using ZenmeBex.Service;

namespace ZenmeBex.Ipc.Client;

public interface IWorkerIpcClient
{
    /// <summary>Throws <see cref="IpcServerNotAvailableException"/> when the worker can't be reached.</summary>
    Task<Stream> ConnectAsync(CancellationToken cancellationToken = default);
}

/// <summary>Connects to the worker service's Unix socket.</summary>
public sealed class WorkerIpcClient(IFolderSupplier folderSupplier) : IWorkerIpcClient
{
    public async Task<Stream> ConnectAsync(CancellationToken cancellationToken = default)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(WorkerIpcConfiguration.GetSocketPath(folderSupplier)),
                cancellationToken).ConfigureAwait(false);
            // The stream owns the socket; disposing the stream closes the socket.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (SocketException ex)
        {
            // No stream took ownership, so the socket is disposed here before the wrapped
            // exception is thrown.
            socket.Dispose();
            throw new IpcServerNotAvailableException(ex);
        }
    }
}
