/*
 * Matches IPC responses to waiting callers by request ID. A caller wraps a JSON type description
 * in a JsonResponseHandler and registers it with WorkerIpcResponseDictionary, which issues a fresh
 * ID and a disposable registration; the caller then awaits the handler's Task. When a response
 * arrives, the dictionary finds the handler under its lock and passes the message on, and the
 * handler completes the task with the value or an exception.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Exceptions;

namespace ZenmeBex.Ipc.ResponseHandling;

public static class JsonResponseExtensions
{
    public static JsonResponseHandler<T> CreateIpcResponseHandler<T>(this JsonTypeInfo<T> typeInfo)
    {
        return new JsonResponseHandler<T>(typeInfo);
    }
}

public sealed class JsonResponseHandler<T>
    : IResponseHandler
{
    #region Fields

    /// <summary>
    /// Continuations run asynchronously because completion happens while the dictionary's lock is
    /// held; otherwise awaiting code could run inline on that thread inside the lock.
    /// </summary>
    private readonly TaskCompletionSource<T?> _completionSource;

    private readonly JsonTypeInfo<T> _typeInfo;

    #endregion

    #region Constructors and Destructors

    public JsonResponseHandler(JsonTypeInfo<T> typeInfo)
    {
        _completionSource = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _typeInfo = typeInfo;
    }

    #endregion

    #region Properties

    public Task<T?> Task => _completionSource.Task;

    #endregion

    #region Methods

    public void HandleResponse(ref readonly IpcMessage message)
    {
        if (message.Type == IpcMessageType.UnsupportedMessageType)
        {
            var error = new UnsupportedMessageTypeException();
            _completionSource.TrySetException(error);
            return;
        }

        // The TrySet calls leave an already finished task unchanged, so a repeated response for
        // the same ID has no further effect on this handler.
        try
        {
            var result = message.DeserializeJson(_typeInfo);

            // A JSON null body counts as a malformed reply, so a successfully completed task never
            // yields null.
            if (result is null)
            {
                var error = new IpcProtocolException("Invalid IPC response");
                _completionSource.TrySetException(error);
            }
            else
            {
                _completionSource.TrySetResult(result);
            }
        }
        catch (Exception e)
        {
            // Deserialization errors go to the awaiting caller instead of propagating into the
            // dictionary's HandleResponse.
            _completionSource.TrySetException(e);
        }
    }

    #endregion
}

public sealed class WorkerIpcResponseDictionary
    : IWorkerIpcResponseDictionary
{
    private sealed class ResponseHandlerWrapper(WorkerIpcResponseDictionary responseDictionary, int requestId)
        : IWorkerIpcResponseRegistration
    {
        #region Fields

        private readonly WorkerIpcResponseDictionary _responseDictionary = responseDictionary;

        /// <summary>
        /// Lets repeated Dispose calls remove the dictionary entry only once.
        /// </summary>
        private bool _disposedValue;

        #endregion

        #region Properties

        public int RequestId { get; } = requestId;

        #endregion

        #region Methods and Destructors

        /// <summary>
        /// Removes the entry if the caller never disposes the registration.
        /// </summary>
        ~ResponseHandlerWrapper()
        {
            DisposeCore();
        }

        private void DisposeCore()
        {
            if (_disposedValue)
            {
                return;
            }

            _disposedValue = true;
            _responseDictionary.UnregisterHandler(RequestId);
        }

        public void Dispose()
        {
            DisposeCore();
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    #region Fields

    private readonly object _lock = new();

    private readonly Dictionary<int, IResponseHandler> _handlers = [];

    private int _lastRequestId;

    #endregion

    #region Methods

    public IWorkerIpcResponseRegistration RegisterHandler(IResponseHandler responseHandler)
    {
        lock (_lock)
        {
            // IDs start at 1. With default unchecked arithmetic, incrementing int.MaxValue wraps
            // to int.MinValue, which the check resets to 1, so 0 and negative IDs are not issued.
            var id = ++_lastRequestId;
            if (id < 0)
            {
                _lastRequestId = id = 1;
            }

            _handlers[id] = responseHandler;

            return new ResponseHandlerWrapper(this, id);
        }
    }

    public void HandleResponse(ref readonly IpcMessage message)
    {
        var type = message.Type;
        if (type != IpcMessageType.Response && type != IpcMessageType.UnsupportedMessageType)
        {
            throw new ArgumentException("Invalid message type");
        }

        lock (_lock)
        {
            // An unknown ID, such as one whose registration was already disposed, throws instead
            // of being dropped.
            if (_handlers.TryGetValue(message.RequestId, out var handler))
            {
                handler.HandleResponse(in message);
            }
            else
            {
                throw new InvalidOperationException(
                    $"Response handler not registered for request ID {message.RequestId}");
            }
        }
    }

    private void UnregisterHandler(int requestId)
    {
        lock (_lock)
        {
            _handlers.Remove(requestId);
        }
    }

    #endregion
}
