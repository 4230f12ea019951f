// Stand-in for the maker's SDK: the scan workflows the signed-in user may download from.
namespace ZenmeBex.Sdk.Api;

using System.Net.Http.Json;
using ZenmeBex.Sdk.Models;

public class ScanWorkflowsApi(OptimiCaptureService service)
{
    /// <summary>The request header that carries a workflow password.</summary>
    public const string PasswordHeader = "X-Workflow-Password";

    /// <summary>
    /// The workflows without a password, and those that the password opens. A password that opens
    /// none is refused by the cloud (403), which throws HttpRequestException.
    /// </summary>
    public async Task<IList<ScanWorkflow>> ListAsync(string? password)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "api/scan-workflows");
        request.Headers.Add(PasswordHeader, password ?? "");
        using var response = await service.SendAsync(request).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<List<ScanWorkflow>>(OptimiCaptureService.Json).ConfigureAwait(false) ?? [];
    }
}
