/*
 * Runs an asynchronous read loop for one IPC connection, given its connection info, its response
 * dictionary and a cancellation token.
 */
using ZenmeBex.Ipc.ResponseHandling;
using ZenmeBex.Ipc.Server;

namespace ZalnoBex.Ipc
{
    public interface IWorkerIpcReadLoopHandler
    {
        Task RunReadLoopAsync(
            WorkerIpcConnectionInfo connectionInfo,
            IWorkerIpcResponseDictionary responseDictionary,
            CancellationToken cancellationToken
        );
    }
}
