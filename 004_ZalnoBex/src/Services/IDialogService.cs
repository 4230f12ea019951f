/*
 * Shows a CommunityToolkit popup and awaits its result object, or shows an alert with a single
 * button.
 */
using CommunityToolkit.Maui.Views;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoBex.Services
{
    public interface IDialogService
    {
        Task<object> ShowPopupAsync(Popup popup, CancellationToken cancellationToken = default);
        Task ShowAlertAsync(string title, string message, string buttonText);
    }
}
