/*
 * Runs the worker's local IPC endpoint, a Unix domain stream socket at a path taken from the
 * folder supplier. Create prepares the directory and file permissions, removes any leftover socket
 * file, binds and listens. WaitForConnectionAsync then accepts one client per call, reads the
 * peer's user ID through getpeereid, and returns the connection tagged with that identity.
 * DisposeAsync closes the listener and removes the socket file. The factory builds servers through
 * Create, using a logger from its logger factory.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Service;

namespace ZenmeBex.Ipc.Server;

/// <summary>
/// Groups one connection's stream, protocol, writer and service settings so they are passed around
/// together.
/// </summary>
public sealed class WorkerIpcConnectionInfo(Stream stream, IWorkerIpcProtocol protocol, WorkerIpcProtocolWriter writer,
    ServiceConfig serviceConfig)
{
    public Stream Stream { get; } = stream;

    public IWorkerIpcProtocol Protocol { get; } = protocol;

    public WorkerIpcProtocolWriter Writer { get; } = writer;

    public ServiceConfig ServiceConfig { get; } = serviceConfig;
}

public sealed class WorkerIpcServer : IWorkerIpcServer
{
    #region Static Members

    public static WorkerIpcServer Create(ILogger<WorkerIpcServer> logger, IFolderSupplier folderSupplier)
    {
        var socketDir = WorkerIpcConfiguration.GetSocketDirectory(folderSupplier);
        var socketPath = WorkerIpcConfiguration.GetSocketPath(folderSupplier);

        Directory.CreateDirectory(socketDir);

        // Allow everyone to reach the socket in the directory; only the service may add or remove
        // files there, so no other user can put their own socket in its place.
        File.SetUnixFileMode(socketDir,
            UnixFileMode.GroupExecute | UnixFileMode.GroupRead
            | UnixFileMode.OtherExecute | UnixFileMode.OtherRead
            | UnixFileMode.UserExecute | UnixFileMode.UserRead | UnixFileMode.UserWrite);

        // A leftover socket file at the path would make Bind fail, because binding a Unix socket
        // requires that the path not exist yet.
        TryDeleteSocketFile(socketPath);

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(socketPath));
            
            // Read and write for all users on the socket file lets any local user connect; each
            // connection is then identified by its peer credentials.
            File.SetUnixFileMode(socketPath,
                UnixFileMode.GroupExecute | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                | UnixFileMode.OtherExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite
                | UnixFileMode.UserExecute | UnixFileMode.UserRead | UnixFileMode.UserWrite);

            socket.Listen(50);

            return new WorkerIpcServer(logger, socket, socketPath);
        }
        catch
        {
            // Any failure while binding, setting permissions or listening disposes the socket so
            // the half-built listener is not leaked.
            socket.Dispose();
            throw;
        }
    }

    private static class LibSystem
    {
        // https://developer.apple.com/documentation/kernel/1387446-getpeereid
        [DllImport("libSystem.dylib", SetLastError = true)]
        private static extern int getpeereid(int socket, out uint euid, out uint egid);

        public static ConnectedUserInfo GetPeerCredentials(Socket socket)
        {
            var handle = socket.SafeHandle.DangerousGetHandle();
            // Socket handles here are file descriptors, so narrowing to int matches the native
            // signature.
            var handle32 = handle.ToInt32();

            // Only the effective user ID is kept; the group ID is discarded.
            var res = getpeereid(handle32, out var user, out _);
            if (res != 0)
            {
                var status = Marshal.GetLastPInvokeError();
                throw new InvalidOperationException($"Failed to get user id; status = {status}");
            }

            // A uid with no username fails the whole connection instead of producing a nameless
            // identity.
            var username = ZalnoBex.Helpers.MacCatalystGroupsHelper.GetUsername(user)
                           ?? throw new InvalidOperationException($"Failed to get username for uid {user}");

            return new ConnectedUserInfo(user, username);
        }
    }

    #endregion

    private readonly ILogger<WorkerIpcServer> _logger;

    private readonly Socket _socket;

    private readonly string _socketPath;

    public WorkerIpcServer(ILogger<WorkerIpcServer> logger, Socket socket, string socketPath)
    {
        _logger = logger;
        _socket = socket;
        _socketPath = socketPath;
    }

    public async Task<ClientConnection> WaitForConnectionAsync(CancellationToken cancellationToken)
    {
        var socket = await _socket.AcceptAsync(cancellationToken);
        try
        {
            var peerCredentials = LibSystem.GetPeerCredentials(socket);

            // From here the NetworkStream owns the socket, so disposing the stream closes it.
            var stream = new NetworkStream(socket, ownsSocket: true);
            return new ClientConnection(peerCredentials, stream);
        }
        catch
        {
            // If reading the peer credentials throws, the accepted socket is closed before
            // rethrowing so the client connection does not linger.
            socket.Dispose();
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Errors from closing the socket or deleting the file are logged rather than rethrown; all
        // the work is synchronous, hence the completed ValueTask.
        try
        {
            _socket.Dispose();

            TryDeleteSocketFile(_socketPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete IPC socket file");
        }

        return ValueTask.CompletedTask;
    }

    private static void TryDeleteSocketFile(string socketPath)
    {
        if (File.Exists(socketPath))
        {
            File.Delete(socketPath);
        }
    }
}

public sealed class WorkerIpcServerFactory : IWorkerIpcServerFactory
{
    private readonly ILoggerFactory _loggerFactory;

    private readonly IFolderSupplier _folderSupplier;

    public WorkerIpcServerFactory(ILoggerFactory loggerFactory, IFolderSupplier folderSupplier)
    {
        _loggerFactory = loggerFactory;
        _folderSupplier = folderSupplier;
    }

    public IWorkerIpcServer CreateIpcServer()
    {
        return WorkerIpcServer.Create(_loggerFactory.CreateLogger<WorkerIpcServer>(), _folderSupplier);
    }
}
