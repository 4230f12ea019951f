/*
 * Runs the worker's IPC endpoint and tracks which user's app is connected. ExecuteAsync accepts
 * connections and serves each one on its own task. ServeAsync sends a config message, registers
 * the connection, then reads requests until the connection drops or the host stops. Requests are
 * answered without waiting for one another, so answers may leave out of order, matched only by
 * request id. The registry is shared with the print queue, which looks up a job owner's connection
 * there.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using ZenmeBex.CloudClient.WorkerService.ConfigSections;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Exceptions;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipc.Server;

namespace ZenmeBex.CloudClient.WorkerService.Ipc;

/// <summary>The connected apps, by user, for the jobs that the worker hands to them.</summary>
internal sealed class WorkerIpcUserConnections
{
    /// <summary>
    /// Used as a concurrent set keyed by connection; the byte value carries nothing.
    /// </summary>
    private readonly ConcurrentDictionary<WorkerIpcUserConnection, byte> _connections = new();

    public void Add(WorkerIpcUserConnection connection) => _connections[connection] = 0;

    public void Remove(WorkerIpcUserConnection connection) => _connections.TryRemove(connection, out _);

    /// <summary>
    /// Scans linearly and compares usernames ignoring case. If a user has several connections, the
    /// first one enumerated wins. If nothing matches, it returns null.
    /// </summary>
    public WorkerIpcUserConnection? Find(string username)
        => _connections.Keys.FirstOrDefault(c => string.Equals(c.UserInfo.Username, username, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Accepts the apps' connections on the worker's socket. Each connection first gets the
/// <see cref="ServiceConfig"/>, then each request is handed to the message handler and its answer
/// written back under the request's id.
/// </summary>
internal sealed class WorkerIpcHostedService(
    ILogger<WorkerIpcHostedService> logger,
    IWorkerIpcServerFactory serverFactory,
    IWorkerIpcProtocolFactory protocolFactory,
    IWorkerIpcServerMessageHandler messageHandler,
    IOptions<GeneralSettingsSection> generalSettings,
    WorkerIpcUserConnections userConnections) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await using var server = serverFactory.CreateIpcServer();
        logger.LogInformation("Worker IPC server listening");
        while (!stoppingToken.IsCancellationRequested)
        {
            ClientConnection connection;
            try
            {
                connection = await server.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancelling stoppingToken ends the accept loop. Any other accept failure is
                // logged, and the loop waits for the next connection.
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to accept an IPC connection");
                continue;
            }

            // The serving task is not awaited, so accepting resumes at once.
            // CancellationToken.None lets the task start even while stopping, and ServeAsync
            // watches stoppingToken itself.
            _ = Task.Run(() => ServeAsync(connection, stoppingToken), CancellationToken.None);
        }
    }

    private async Task ServeAsync(ClientConnection connection, CancellationToken stoppingToken)
    {
        // Takes ownership of the connection, so it is disposed however serving ends.
        await using var clientConnection = connection;
        var protocol = protocolFactory.CreateProtocol(connection.Stream);
        var writer = new WorkerIpcProtocolWriter(protocol);
        var userConnection = new WorkerIpcUserConnection(writer, connection.UserInfo);
        try
        {
            var settings = generalSettings.Value;
            // A terminal server always manages printers: IsTerminalServer true with ManagePrinters
            // false still yields ManagePrinters true.
            var config = new ServiceConfig { ManagePrinters = settings.IsTerminalServer || settings.ManagePrinters, IsTerminalServer = settings.IsTerminalServer };
            await writer.WriteMessageAsync(
                IpcMessage.SerializeJson(IpcMessageType.Config, 0, config, WorkerIpcJsonContext.Default.ServiceConfig), stoppingToken);
            // The connection is added only after the config message was written, and it is removed
            // in finally either way; TryRemove tolerates a connection that was never added.
            userConnections.Add(userConnection);
            logger.LogInformation("App of {User} connected", connection.UserInfo.Username);

            while (!stoppingToken.IsCancellationRequested)
            {
                var message = await protocol.ReadMessageAsync(stoppingToken);
                // Requests are answered as they finish, so a long install doesn't hold up the others.
                _ = AnswerAsync(connection.UserInfo, writer, message, stoppingToken);
            }
        }
        catch (Exception ex) when (ex is IpcConnectionDroppedException or OperationCanceledException)
        {
            // A dropped connection or a host shutdown is a normal end and is logged as
            // information. Any other exception is logged as an error.
            logger.LogInformation("App of {User} disconnected", connection.UserInfo.Username);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "IPC connection of {User} failed", connection.UserInfo.Username);
        }
        finally
        {
            userConnections.Remove(userConnection);
        }
    }

    private async Task AnswerAsync(ConnectedUserInfo user, WorkerIpcProtocolWriter writer, IpcMessage message,
        CancellationToken cancellationToken)
    {
        try
        {
            WorkerIpcServerResponse response;
            try
            {
                response = await messageHandler.HandleMessageAsync(user, message, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "IPC request {RequestId} ({MessageType}) failed", message.RequestId, message.Type);
                // The app waits for an answer under the request's id: the failure is that answer.
                response = new WorkerIpcServerResponse(IpcMessageType.Error, []);
            }

            // ShouldSendResponse decides whether this request is answered at all. When it is, the
            // answer reuses the request's id.
            if (response.ShouldSendResponse(out var payload))
            {
                await writer.WriteMessageAsync(new IpcMessage(response.Type, message.RequestId, payload), cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // The caller discards this task, so this catch keeps a failed write from going
            // unobserved.
            logger.LogError(ex, "Failed to answer IPC request {RequestId} ({MessageType})", message.RequestId, message.Type);
        }
    }
}
