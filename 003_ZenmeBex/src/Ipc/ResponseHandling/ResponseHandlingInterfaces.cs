using ZenmeBex.Ipc.Common;

namespace ZenmeBex.Ipc.ResponseHandling;

public interface IResponseHandler
{
    void HandleResponse(ref readonly IpcMessage message);
}

/// <summary>A registered response handler; disposing it unregisters the handler.</summary>
public interface IWorkerIpcResponseRegistration : IDisposable
{
    int RequestId { get; }
}

/// <summary>The handlers of the requests that wait for their answers, by request id.</summary>
public interface IWorkerIpcResponseDictionary
{
    IWorkerIpcResponseRegistration RegisterHandler(IResponseHandler responseHandler);

    void HandleResponse(ref readonly IpcMessage message);
}
