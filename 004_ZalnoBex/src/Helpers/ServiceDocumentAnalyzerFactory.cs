/*
 * Creates document analyzers that each wrap a freshly opened worker IPC connection. The connection
 * factory is resolved from the service provider when an analyzer is requested, and the connection
 * is awaited before it is wrapped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZenmeBex.Helper.Accounting;
using ZalnoBex.Ipc;

namespace ZalnoBex.Helpers
{
    internal sealed class ServiceDocumentAnalyzerFactory : IDocumentAnalyzerFactory
    {
        private readonly IServiceProvider _serviceProvider;

        public ServiceDocumentAnalyzerFactory(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async ValueTask<IDocumentAnalyzer> CreateAnalyzerAsync(CancellationToken cancellationToken)
        {
            // GetRequiredService throws if no connection factory is registered, so a missing
            // registration surfaces here.
            var connectionFactory = _serviceProvider.GetRequiredService<IWorkerIpcConnectionFactory>();
            var connection = await connectionFactory.ConnectAsync(cancellationToken);
            return new ServiceDocumentAnalyzer(connection);
        }
    }
}
