using ZenmeBex.Model;
using ZenmeBex.Service;

namespace ZenmeBex.CloudClient.WorkerService.Ipc;

/// <summary>
/// Produces the <see cref="IAppContext"/> for a single connected cloud,
/// built from the cloud's host name.
/// </summary>
public sealed class WorkerIpcAppContextSupplier : IAppContextSupplier
{
    /// <summary>
    /// Null when no host name is given or when the host does not form a valid absolute URI.
    /// </summary>
    private readonly Uri? _baseUri;

    public WorkerIpcAppContextSupplier(string cloudHostname)
    {
        if (cloudHostname is not null)
        {
            _ = Uri.TryCreate($"https://{cloudHostname}", UriKind.Absolute, out _baseUri);
        }
    }

    public IAppContext GetAppContext()
    {
        return new AppContext(_baseUri);
    }

    public sealed class AppContext : IAppContext
    {
        public AppContext(Uri? baseUri)
        {
            BaseUri = baseUri;
        }

        public Uri? BaseUri { get; }
    }
}
