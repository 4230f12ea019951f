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

        /// <summary>
        /// The analyzer takes a worker connection per analysis (the factory shares one connection
        /// among its users) and releases it afterwards; a failed connect surfaces there.
        /// </summary>
        public ValueTask<IDocumentAnalyzer> CreateAnalyzerAsync(CancellationToken cancellationToken)
        {
            var connectionFactory = _serviceProvider.GetRequiredService<IWorkerIpcConnectionFactory>();
            return ValueTask.FromResult<IDocumentAnalyzer>(new ServiceDocumentAnalyzer(connectionFactory));
        }
    }
}
