/*
 * Sends a document analysis request to the worker over one IPC connection and turns the reply into
 * either a result or an exception. AnalyzeDocumentAsync builds the request, opens the connection
 * and passes both to SendServiceRequestAsync. That method checks the reply cases in a fixed order:
 * success, unsupported format, error, then not authorized. On a not-authorized reply to a request
 * with no token, it fetches a token from the cloud, stores it on the same request and resends
 * once.
 */
using System.Threading;
using System.Threading.Tasks;
using ZenmeBex.Helper.Accounting;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Models;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Helpers;
using ZenmeBex.Service.Exc;
using ZalnoBex.Ipc;

namespace ZalnoBex.Helpers
{
    /// <summary>
    /// Runs document analysis in the worker service over IPC and supplies a cloud authorization
    /// token only after the worker reports the request as not authorized. Each analysis holds a
    /// worker connection for as long as it runs and then releases it.
    /// </summary>
    internal sealed class ServiceDocumentAnalyzer : IDocumentAnalyzer
    {
        private readonly IWorkerIpcConnectionFactory _connectionFactory;

        public ServiceDocumentAnalyzer(IWorkerIpcConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public async ValueTask<DocumentAnalysisResult> AnalyzeDocumentAsync(string filePath, DocumentAnalyzerOptions options, CancellationToken cancellationToken = default)
        {
            var request = new ServiceDocumentAnalyzerRequest(filePath, in options);
            // The await using disposes the connection after the send finishes, including when it
            // throws, so the retry below still runs on an open connection.
            await using var connection = await _connectionFactory.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return await SendServiceRequestAsync(connection, request, cancellationToken).ConfigureAwait(false);
        }

        private async Task<DocumentAnalysisResult> SendServiceRequestAsync(IWorkerIpcConnection connection, ServiceDocumentAnalyzerRequest request, CancellationToken cancellationToken)
        {
            var response = await connection.FetchJsonAsync<ServiceDocumentAnalyzerRequest, ServiceDocumentAnalyzerResponse>(
                IpcMessageType.ServiceDocumentAnalyzerRequest,
                request,
                WorkerIpcJsonContext.Default.ServiceDocumentAnalyzerRequest,
                WorkerIpcJsonContext.Default.ServiceDocumentAnalyzerResponse,
                cancellationToken).ConfigureAwait(false);

            if (response.IsSuccess(out var result))
            {
                return result;
            }

            if (response.IsUnsupportedFormat(out var formatError))
            {
                throw new DocumentFormatNotSupportedException(formatError);
            }

            if (response.IsError(out var errorMsg))
            {
                throw new ServiceException("Document analysis failed - " + errorMsg);
            }

            if (response.IsNotAuthorized)
            {
                // This check is what limits the retry to one attempt: once the token has been set,
                // a second not-authorized reply falls through to the throw after this block.
                if (string.IsNullOrEmpty(request.AuthorizationToken))
                {
                    var authorizationToken = await GetAuthorizationTokenAsync(cancellationToken).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(authorizationToken))
                    {
                        throw new ServiceException("Failed to authorize document analyzer");
                    }

                    request.AuthorizationToken = authorizationToken;
                    // The retry goes over the same connection with the same request object, now
                    // carrying the token.
                    return await SendServiceRequestAsync(connection, request, cancellationToken).ConfigureAwait(false);
                }

                throw new ServiceException("Failed to authorize document analyzer");
            }

            // Reached when the reply matches none of the four cases above.
            throw new ServiceException("Document analysis failed - invalid worker service response");
        }

        private static async Task<string> GetAuthorizationTokenAsync(CancellationToken cancellationToken)
        {
            var client = new OptimiCaptureService(CredentialManager.BaseUri);
            client.AuthenticationProvider = new AuthenticationProvider(new OptimiCaptureClient(client));
            // The cancellation token is not passed here, so cancellation takes effect only while
            // reading the body.
            using var response = await client.GetAsync("/mobile/GdPictureAuth").ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A failed status becomes an exception instead of a token, so the caller's
                // empty-token check only covers an empty body.
                throw await CloudErrorHelper.CreateExceptionAsync(response).ConfigureAwait(false);
            }

            // The raw response body is used as the token as is.
            var token = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return token;
        }
    }
}
