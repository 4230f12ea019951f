/*
 * Holds the email and code view of a sign-in, reports whether a user is logged in, and logs in
 * against server locations, logs in again or logs out.
 */
using System.Collections.Generic;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;
using System.Threading.Tasks;
using ZalnoBex.Views;

namespace ZalnoBex.Services
{
    public interface ILoginService
    {
        string Email { get; set; }
        CodeView CodeViewInstance { get; set; }
        bool IsLogged();
        Task Login(string userEmail, List<ServerLocation> targetServerLocations);
        Task Relogin();
        void Logout();
    }
}
