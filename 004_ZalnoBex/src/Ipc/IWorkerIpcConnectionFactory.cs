/*
 * Opens worker IPC connections and exposes the current service config, which may be null.
 */
using ZenmeBex.Ipc.Models;

namespace ZalnoBex.Ipc
{
    internal interface IWorkerIpcConnectionFactory
    {
        ServiceConfig? CurrentServiceConfig { get; }

        Task<IWorkerIpcConnection> ConnectAsync(CancellationToken cancellationToken = default);
    }
}
