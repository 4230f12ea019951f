using ZenmeBex.Sdk.Api;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Extensions;

public static class UserInfoApiExtensions
{
    /// <summary>
    /// The signed-in user's details without the device and user permissions, which the sign-in does
    /// not need.
    /// </summary>
    public static Task<UserInfo> GetUserInfoAsync(this UserInfoApi userInfoApi)
        => userInfoApi.GetUserInfoAsync(includeDevicePermissions: false, includeUserPermissions: false);
}
