using ZenmeBex.Ipc.Common;

namespace ZenmeBex.Ipc.Server;

/// <summary>A client connected to the worker, with the user the operating system names for it.</summary>
public sealed class ClientConnection(ConnectedUserInfo userInfo, Stream stream) : IAsyncDisposable
{
    public ConnectedUserInfo UserInfo { get; } = userInfo;

    public Stream Stream { get; } = stream;

    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}

public interface IWorkerIpcServer : IAsyncDisposable
{
    Task<ClientConnection> WaitForConnectionAsync(CancellationToken cancellationToken);
}

public interface IWorkerIpcServerFactory
{
    IWorkerIpcServer CreateIpcServer();
}

/// <summary>Answers the requests of the connected clients.</summary>
public interface IWorkerIpcServerMessageHandler
{
    ValueTask<WorkerIpcServerResponse> HandleMessageAsync(ConnectedUserInfo user, IpcMessage message,
        CancellationToken cancellationToken = default);
}
