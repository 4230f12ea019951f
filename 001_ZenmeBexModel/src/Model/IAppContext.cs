namespace ZenmeBex.Model;

/// <summary>
/// The cloud that the client works against.
/// </summary>
public interface IAppContext
{
	Uri BaseUri { get; }
}
