namespace ZalnoBex.Ipc;

using Microsoft.Extensions.Logging;
using ZenmeBex.Ipc.Client;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Exceptions;
using ZenmeBex.Ipc.ResponseHandling;
using ZenmeBex.Ipc.Server;
using ZenmeBex.Ipc.Models;

/// <summary>
/// Factory for managing Worker IPC connections, including initial connection establishment, re-connection, and connection lifecycle management.
/// </summary>
internal sealed class WorkerIpcConnectionFactory : IWorkerIpcConnectionFactory
{
    /// <summary>
    /// Guards the cached connection, lease count and reconnect task. Every path that reads or
    /// changes them holds it, and it is not reentrant, so callers already holding it must not take
    /// it again.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly ILogger<WorkerIpcConnectionFactory> _logger;
    private readonly IWorkerIpcClient _client;
    private readonly IWorkerIpcProtocolFactory _protocolFactory;
    private readonly IWorkerIpcResponseDictionary _responseDictionary;
    private readonly IWorkerIpcReadLoopHandler _readLoopHandler;

    private WorkerIpcConnectionInfo? _cachedConnection;
    /// <summary>
    /// Number of live WorkerIpcConnection handles sharing _cachedConnection. It is 1 right after a
    /// connection is created and reset to 0 when that connection is disposed.
    /// </summary>
    private int _leaseCount;

    /// <summary>
    /// Non-null only while a terminal server reconnect loop runs. The loop clears it under the
    /// semaphore before it exits.
    /// </summary>
    private Task? _reconnectTask;

    public ServiceConfig? CurrentServiceConfig { get; private set; }

    public WorkerIpcConnectionFactory(ILogger<WorkerIpcConnectionFactory> logger, IWorkerIpcClient client, IWorkerIpcProtocolFactory protocolFactory, IWorkerIpcResponseDictionary responseDictionary, IWorkerIpcReadLoopHandler readLoopHandler)
    {
        _logger = logger;
        _client = client;
        _protocolFactory = protocolFactory;
        _responseDictionary = responseDictionary;
        _readLoopHandler = readLoopHandler;
    }

    public async Task<IWorkerIpcConnection> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Prevent other connectors from making a new connection while re-connecting is active
        while (true) {
            await _semaphore.WaitAsync(cancellationToken);
            // The task is read under the semaphore, then awaited after release. The reconnect loop
            // needs the semaphore to finish, so holding it here would deadlock.
            var reconnectTask = _reconnectTask;
            if (reconnectTask is null) {
                break;
            } else {
                // Wait for reconnection to finish and check again for a new connection
                _semaphore.Release();
                // Cancellation stops only this wait. The reconnect loop keeps running.
                await reconnectTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        try
        {
            var connectionInfo = _cachedConnection;
            if (connectionInfo is not null)
            {
                // Reusing the shared connection adds a lease, and the new handle's dispose removes
                // it again.
                _leaseCount++;
            }
            else
            {
                // There is no existing shared connection and we must create a new one
                connectionInfo = await InitializeConnectionAsync(cancellationToken);
            }
            // If InitializeConnectionAsync throws, nothing is cached and no lease is counted.
            return new WorkerIpcConnection(this, connectionInfo, _responseDictionary);
        }
        catch (IpcServerNotAvailableException)
        {
            // Update service config to default as this will be used to determine whether the service is available
            CurrentServiceConfig = ServiceConfig.CreateDefault();
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private static async Task<ServiceConfig> ReadInitialMessageAsync(IWorkerIpcProtocol protocol, CancellationToken cancellationToken)
    {
        var message = await protocol.ReadMessageAsync(cancellationToken);
        if (message.Type is not IpcMessageType.Config)
        {
            // The service must send its Config before any other message, because the connection is
            // described by that config.
            throw new IpcProtocolException("Invalid initial IPC message");
        }

        return message.DeserializeJson(WorkerIpcJsonContext.Default.ServiceConfig)
            ?? throw new IpcProtocolException("Invalid initial IPC message");
    }

    /// <summary>
    /// Called only by <see cref="WorkerIpcConnection.DisposeAsync"/> to decrement the lease count and potentially dispose the shared connection if no more leases remain and the service is not a terminal server.
    /// </summary>
    private async ValueTask ConnectionDisposedAsync(WorkerIpcConnectionInfo connection)
    {
        // This unlocked pre-check is only a shortcut, and the same check is repeated under the
        // semaphore. It also returns early for handles whose connection was already dropped.
        if (_cachedConnection is null)
        {
            return;
        }

        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // We must check our cache again to guard against calls from multiple sources
            if (_cachedConnection is not { } existingConnection || !ReferenceEquals(existingConnection, connection))
            {
                return;
            }

            _leaseCount--;
            // On terminal servers the connection stays open with zero leases so the read loop
            // keeps receiving forwarded print jobs.
            if (_leaseCount <= 0 && !existingConnection.ServiceConfig.IsTerminalServer)
            {
                await DisposeCurrentConnectionAsync();
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Called only by <see cref="ConnectAsync(CancellationToken)"/> to create a shared connection if none exists with initial lease.
    /// </summary>
    private async Task<WorkerIpcConnectionInfo> InitializeConnectionAsync(CancellationToken cancellationToken)
    {
        var stream = await _client.ConnectAsync(cancellationToken);
        var protocol = _protocolFactory.CreateProtocol(stream);
        var protocolWriter = new WorkerIpcProtocolWriter(protocol);

        // Deserialize the service config from the initial message; a failed read closes the stream
        ServiceConfig serviceConfig;
        try
        {
            serviceConfig = await ReadInitialMessageAsync(protocol, cancellationToken);
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        var connection = new WorkerIpcConnectionInfo(stream, protocol, protocolWriter, serviceConfig);

        // Update current service config and cache the new connection
        CurrentServiceConfig = serviceConfig;
        _cachedConnection = connection;
        _leaseCount = 1; // We always return an initial lease if this is called
        // The loop starts only after the connection is cached, so a drop handled by the loop
        // always finds this connection in the cache.
        StartReadLoop(connection);

        return connection;
    }

    private void StartReadLoop(WorkerIpcConnectionInfo connectionInfo)
    {
        // This is fire-and-forget with no cancellation. The loop ends only when reading fails, and
        // every failure is routed to the drop handler.
        _ = Task.Run(async () =>
        {
            try
            {
                await _readLoopHandler.RunReadLoopAsync(connectionInfo, _responseDictionary, CancellationToken.None);
            }
            catch (IpcConnectionDroppedException)
            {
                _logger.LogWarning("Service connection dropped unexpectedly");
                await HandleConnectionDroppedAsync(connectionInfo);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error encountered in read loop");
                await HandleConnectionDroppedAsync(connectionInfo);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Called only by the read loop to handle when a connection is interruped mid-stream.
    /// </summary>
    private async Task HandleConnectionDroppedAsync(WorkerIpcConnectionInfo connection)
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // We must check our cache again to guard against calls from multiple sources
            if (_cachedConnection is not { } existingConnection || !ReferenceEquals(existingConnection, connection))
            {
                return;
            }

            // The connection will now be re-established in a background loop on system terminal sessions
            await DisposeCurrentConnectionAsync();
            if (existingConnection.ServiceConfig.IsTerminalServer)
            {
                // This is assigned while the semaphore is held. The loop's first WaitAsync
                // therefore cannot go ahead until this method releases the semaphore, and
                // ConnectAsync sees the task before it could create a connection of its own.
                _reconnectTask = RunReconnectLoopAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred when handling dropped connection");
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Called only by <see cref="HandleConnectionDroppedAsync(WorkerIpcConnectionInfo)"/>. <see cref="ConnectAsync(CancellationToken)"/> waits for
    /// this task to finish while a reconnection is active.
    /// </summary>
    private async Task RunReconnectLoopAsync()
    {
        while (true)
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Connection has already been re-established
                if (_cachedConnection is not null)
                {
                    _reconnectTask = null;
                    break;
                }

                try
                {
                    _logger.LogInformation("Attempting to reconnect to service");
                    await InitializeConnectionAsync(CancellationToken.None);
                    _logger.LogInformation("Successfully reconnected to service");
                    _reconnectTask = null;
                    break;
                }
                catch (IpcServerNotAvailableException)
                {
                    _logger.LogDebug("Worker service not available");
                }
            }
            catch (Exception ex)
            {
                // We must exit the loop to prevent leaving a leaked reconnect task
                _logger.LogError(ex, "An error occurred when reconnecting to service");
                _reconnectTask = null;
                break;
            }
            finally
            {
                _semaphore.Release();
            }

            // The delay runs outside the semaphore so ConnectAsync callers are not blocked between
            // attempts.
            await Task.Delay(GetReconnectDelay()).ConfigureAwait(false);
        }
    }

    private static TimeSpan GetReconnectDelay()
    {
        // Jitter keeps sessions from retrying in step. The upper bound of Next is exclusive, so
        // the delay is 8000 to 12000 ms.
        var milliseconds = 10000 + Random.Shared.Next(-2000, 2000 + 1);
        return TimeSpan.FromMilliseconds(milliseconds);
    }

    /// <summary>
    /// Disposes the current shared connection and resets the cache and lease count. The service
    /// config is kept: the print server start reads it after the last handle is gone.
    /// This must be called under <see cref="_semaphore"/> to prevent race conditions with other calls.
    /// </summary>
    private async Task DisposeCurrentConnectionAsync()
    {
        // The caller must ensure a connection is cached, or this throws NullReferenceException.
        await _cachedConnection!.Stream.DisposeAsync().ConfigureAwait(false);
        _cachedConnection = null;
        _leaseCount = 0;
    }

    /// <summary>
    /// Represents a handle to a shared connection. Disposing the connection will release our hold on the shared connection.
    /// If all existing connection handles are disposed and the connection is not a terminal server connection,
    /// the shared connection will be disposed.
    /// </summary>
    private sealed class WorkerIpcConnection(WorkerIpcConnectionFactory factory, WorkerIpcConnectionInfo connection, IWorkerIpcResponseDictionary responseDictionary) : IWorkerIpcConnection
    {
        public ServiceConfig ServiceConfig => connection.ServiceConfig;
        public WorkerIpcProtocolWriter Writer => connection.Writer;
        public IWorkerIpcResponseDictionary ResponseDictionary { get; } = responseDictionary;

        ~WorkerIpcConnection()
        {
            // The finalizer releases the lease if the handle was never disposed, so leases do not
            // leak. The release runs fire-and-forget from the finalizer thread.
            if (!_isDisposed)
            {
                // No protection from switching thread. Await dispose to prevent this
                _ = factory.ConnectionDisposedAsync(connection);
            }
        }

        private bool _isDisposed;
        public async ValueTask DisposeAsync()
        {
            if (_isDisposed)
            {
                // Do not attempt to release our lease multiple times
                return;
            }
            // The flag is set before awaiting, so a second concurrent DisposeAsync does not
            // release the lease twice.
            _isDisposed = true;
            await factory.ConnectionDisposedAsync(connection).ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }
    }
}
