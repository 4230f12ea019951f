// Stand-in for the maker's SDK: the newest client version the cloud offers.
namespace ZenmeBex.Sdk.Api;

using ZenmeBex.Sdk.Models;

public class ClientVersionApi(OptimiCaptureService service)
{
    public async Task<string?> GetLatestVersionAsync()
        => (await service.GetAsync<ClientVersionInfo>("api/client/version").ConfigureAwait(false))?.Version;
}
