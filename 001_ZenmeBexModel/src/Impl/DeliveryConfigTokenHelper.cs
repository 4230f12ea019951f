/*
 * Hands data to DestinationTokenHelper, storing companyId privately and exposing configId as
 * ConfigId.
 */
namespace ZenmeBex.Model.Impl;

using ZenmeBex.Sdk.Enum;
using ZenmeBex.Sdk.Models;

public class DeliveryConfigTokenHelper(int companyId, int configId, string data) : DestinationTokenHelper(data)
{
	private readonly int _companyId = companyId;

	public int ConfigId { get; } = configId;
}
