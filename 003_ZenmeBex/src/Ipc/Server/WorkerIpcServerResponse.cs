/*
 * What a server handler sends back: a message type plus an optional payload. A null payload means
 * nothing is sent.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.Ipc.Common;

namespace ZenmeBex.Ipc.Server;

public readonly struct WorkerIpcServerResponse
{
    public readonly IpcMessageType Type;

    private readonly byte[]? _payload;

    public WorkerIpcServerResponse(IpcMessageType type, byte[]? payload)
    {
        Type = type;
        _payload = payload;
    }

    public static WorkerIpcServerResponse NoResponse() =>
        new(IpcMessageType.Unknown, null);

    /// <summary>
    /// Uses an empty array rather than null, so the unsupported-type reply is still sent, with no
    /// body.
    /// </summary>
    public static WorkerIpcServerResponse UnsupportedMessageType() =>
        new(IpcMessageType.UnsupportedMessageType, []);

    public static WorkerIpcServerResponse JsonResponse<T>(T payload, JsonTypeInfo<T> typeInfo)
    {
        var jsonData = IpcMessage.SerializeJsonPayload(payload, typeInfo);
        return new WorkerIpcServerResponse(IpcMessageType.Response, jsonData);
    }

    /// <summary>
    /// Returns true when a payload exists. Of the factories here, only NoResponse yields false.
    /// </summary>
    public bool ShouldSendResponse([NotNullWhen(true)] out byte[]? payload)
    {
        payload = _payload;
        return payload is not null;
    }
}
