/*
 * Starts navigation to authentication, told whether the user requested it.
 */
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Extensions;

namespace ZalnoBex.Services
{
    public interface IAuthenticationService
    {
        Task NavigateToAuthenticationAsync(bool requestedByUser);
    }
}
