/*
 * Hands out an integer id for each new IPC request.
 */
namespace ZalnoBex.Ipc
{
    internal interface IWorkerIpcRequestIdProvider
    {
        int Next();
    }
}
