/*
 * Pairs a connected user's identity with the writer used to send them messages.
 */
using ZenmeBex.Ipc.Common;

namespace ZenmeBex.Ipc.Server;

public sealed class WorkerIpcUserConnection(WorkerIpcProtocolWriter writer, ConnectedUserInfo userInfo)
{
    public WorkerIpcProtocolWriter Writer { get; } = writer;

    public ConnectedUserInfo UserInfo { get; } = userInfo;
}
