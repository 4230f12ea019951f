/*
 * Reports sign-out progress through a title, error, success and plain messages, a reset, and a
 * normal or error finish.
 */
using System.Threading.Tasks;

namespace ZalnoBex.Services
{
    public interface ILogoutService
    {
        string TitleMessage { get; set; }

        void LogError(string message);

        void LogSuccess(string message);

        void Reset();

        void Text(string message);

        void Finish();

        Task FinishWithErrorAsync(string message);
    }
}
