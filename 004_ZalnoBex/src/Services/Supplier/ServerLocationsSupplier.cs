/*
 * Fetches the available server regions with a client that has no base URI and no authentication,
 * and disposes the client after the call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ZenmeBex.Services;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Models;

namespace ZalnoBex.Services.Supplier;

public class ServerLocationsSupplier : IServerLocationsSupplier
{
	public async Task<List<ServerLocation>> GetServerLocations()
	{
		using var client = new OptimiCaptureClient(baseUri: null, authenticationProvider: null);
		return await client.Regions.ListAsync();
	}
}
