/*
 * An open worker IPC connection holds the service config, a protocol writer for outgoing messages
 * and a response dictionary; it is disposed asynchronously.
 */
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipc.ResponseHandling;
using System;

namespace ZalnoBex.Ipc
{
    internal interface IWorkerIpcConnection : IAsyncDisposable
    {
        ServiceConfig ServiceConfig { get; }

        WorkerIpcProtocolWriter Writer { get; }

        IWorkerIpcResponseDictionary ResponseDictionary { get; }
    }
}
