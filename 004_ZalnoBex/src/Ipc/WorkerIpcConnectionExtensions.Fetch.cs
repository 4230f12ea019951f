/*
 * Sends one JSON-serialized request over a worker IPC connection and awaits its typed reply. A
 * response handler is registered first to obtain the request id, then the message carrying that id
 * is written, and the handler's task supplies the result.
 */
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.ResponseHandling;
using System.Text.Json.Serialization.Metadata;

namespace ZalnoBex.Ipc;

internal static class WorkerIpcConnectionExtensions
{
    public static async Task<TResult> FetchJsonAsync<TRequest, TResult>(this IWorkerIpcConnection connection,
        IpcMessageType messageType,
        TRequest request,
        JsonTypeInfo<TRequest> requestTypeInfo,
        JsonTypeInfo<TResult> responseTypeInfo,
        CancellationToken cancellationToken)
    {
        var respHandler = responseTypeInfo.CreateIpcResponseHandler();

        using (var reg = connection.ResponseDictionary.RegisterHandler(respHandler))
        {
            var message = IpcMessage.SerializeJson(messageType, reg.RequestId, request, requestTypeInfo);

            await connection.Writer.WriteMessageAsync(message, cancellationToken);

            // The cancellation token only covers the write; awaiting the reply does not observe
            // it.
            return await respHandler.Task;
        }
    }
}
