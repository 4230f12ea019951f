using System.Collections.Generic;
using System.Threading.Tasks;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Services
{
    /// <summary>
    /// Supplies the cloud's data centres, where the sign-in looks for the user.
    /// </summary>
    public interface IServerLocationsSupplier
    {
        Task<List<ServerLocation>> GetServerLocations();
    }
}
