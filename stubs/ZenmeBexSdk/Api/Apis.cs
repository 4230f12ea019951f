// Stand-in for the maker's SDK: the cloud's routes that the project calls.
namespace ZenmeBex.Sdk.Api;

using ZenmeBex.Sdk.Models;
using ZenmeBex.Sdk.Models.DestinationTokens;

public class PersonalDestTokenApi(OptimiCaptureService service)
{
    /// <summary>The access to the destination of a printer; null when the printer has none.</summary>
    public Task<T?> GetPersonalDestToken<T>(int printerId) where T : IAccessToken
        => service.GetAsync<T>($"api/printers/{printerId}/destination-token");
}

public class UserInfoApi(OptimiCaptureService service)
{
    public async Task<UserInfo> GetUserInfoAsync(bool includeDevicePermissions, bool includeUserPermissions)
        => (await service.GetAsync<UserInfo>(
            $"api/user-info?devicePermissions={includeDevicePermissions}&userPermissions={includeUserPermissions}").ConfigureAwait(false))!;

    public Task<UserInfo> GetUserInfo() => GetUserInfoAsync(false, false);
}

public class PrintSpoolerApi(OptimiCaptureService service)
{
    public Task SendPrintResponse(PrintResponse printResponse)
        => service.PostAsync<PrintResponse, object>("api/print-spooler/print-response", printResponse);
}
