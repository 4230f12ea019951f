using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace ZenmeBex.Ipc.Common;

/// <summary>
/// The kinds of message between the app and the worker service. A request type that the two
/// sides name differently stands under both names with one value.
/// </summary>
public enum IpcMessageType
{
    Unknown = 0,

    /// <summary>The worker's first message on a connection, with its <c>ServiceConfig</c>.</summary>
    Config = 1,

    /// <summary>The answer to a request, under the request's id.</summary>
    Response = 2,

    /// <summary>The answer to a request that the worker does not handle.</summary>
    UnsupportedMessageType = 3,

    /// <summary>The client's read loop name for the worker's failure answer.</summary>
    Error = UnsupportedMessageType,

    Ping = 4,
    Pong = 5,

    /// <summary>A print job that the worker hands to the job owner's app (terminal server).</summary>
    PrintJob = 6,

    UploadDriver = 10,
    PrinterDriverUploadRequest = UploadDriver,

    InstallPrinter = 11,
    PrinterElevatedInstallRequest = InstallPrinter,

    RemovePrinter = 12,
    PrinterUninstallRequest = RemovePrinter,

    BeginPrinterSync = 13,
    PrinterSyncBeginRequest = BeginPrinterSync,

    CommitPrinterSync = 14,
    PrinterSyncCommitRequest = CommitPrinterSync,

    AnalyzeDocument = 15,
    ServiceDocumentAnalyzerRequest = AnalyzeDocument,

    PruneDrivers = 16,
    PrinterPruneDriversRequest = PruneDrivers,
}

/// <summary>One message: its type, the id of the request it belongs to and a JSON payload.</summary>
public readonly struct IpcMessage(IpcMessageType type, int requestId, byte[] payload)
{
    public IpcMessageType Type { get; } = type;

    public int RequestId { get; } = requestId;

    public byte[] Payload { get; } = payload;

    public T? DeserializeJson<T>(JsonTypeInfo<T> typeInfo) => JsonSerializer.Deserialize(Payload, typeInfo);

    public static IpcMessage SerializeJson<T>(IpcMessageType type, int requestId, T payload, JsonTypeInfo<T> typeInfo)
        => new(type, requestId, SerializeJsonPayload(payload, typeInfo));

    public static byte[] SerializeJsonPayload<T>(T payload, JsonTypeInfo<T> typeInfo)
        => JsonSerializer.SerializeToUtf8Bytes(payload, typeInfo);
}
