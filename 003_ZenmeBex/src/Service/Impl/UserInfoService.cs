/*
 * Fetches user info through a freshly created authenticated cloud client on each call and passes
 * both permission flags through. The client is disposed once the awaited request completes.
 */
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Service.Impl;

public sealed class UserInfoService : IUserInfoService
{
	private readonly ICloudClientFactory _clientFactory;

	public UserInfoService(ICloudClientFactory clientFactory)
	{
		_clientFactory = clientFactory;
	}

	public async Task<UserInfo> GetUserInfoAsync(bool includeDevicePermissions, bool includeUserPermissions)
	{
		using var client = _clientFactory.CreateAuthenticatedClient();
		return await client.UserInfo.GetUserInfoAsync(includeDevicePermissions, includeUserPermissions);
	}
}
