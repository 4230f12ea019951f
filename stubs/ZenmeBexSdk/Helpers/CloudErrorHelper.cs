// Stand-in for the maker's SDK: turns a cloud response that failed into the SDK's exception.
namespace ZenmeBex.Sdk.Helpers;

using System.Net;
using ZenmeBex.Sdk.Exc;

public static class CloudErrorHelper
{
    /// <summary>
    /// A 401 becomes <see cref="ClientUnauthorizedException"/>; any other status an
    /// <see cref="HttpRequestException"/> with the status code and the text the cloud sent.
    /// </summary>
    public static async Task<Exception> CreateExceptionAsync(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return new ClientUnauthorizedException();

        var message = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return new HttpRequestException($"{(int)response.StatusCode} {message}", null, response.StatusCode);
    }
}
