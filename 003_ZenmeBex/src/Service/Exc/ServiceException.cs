/*
 * Exception raised by the service layer, optionally wrapping an inner cause.
 */
namespace ZenmeBex.Service.Exc;

public class ServiceException : Exception
{
	public ServiceException(string msg) : base(msg)
	{
	}

	public ServiceException(string msg, Exception innerException) : base(msg, innerException)
	{
	}
}
