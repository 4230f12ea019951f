namespace ZenmeBex.Ipc.Exceptions;

/// <summary>A message that breaks the IPC protocol.</summary>
public class IpcProtocolException(string message) : Exception(message)
{
}

/// <summary>The worker answered that it does not handle the request's type.</summary>
public class UnsupportedMessageTypeException() : Exception("The worker service does not handle this request")
{
}

/// <summary>The worker service is not running, or its socket can't be reached.</summary>
public class IpcServerNotAvailableException(Exception innerException)
    : Exception("The worker service is not available", innerException)
{
}

/// <summary>The other side closed the connection.</summary>
public class IpcConnectionDroppedException(Exception innerException)
    : Exception("The IPC connection was dropped", innerException)
{
}
