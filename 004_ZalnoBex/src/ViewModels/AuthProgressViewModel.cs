using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZalnoBex.ViewModels;

/// <summary>
/// The popup shown while the user signs in through the browser. Its cancel button calls what the
/// view model that opened the popup set; that caller also closes the popup.
/// </summary>
public sealed partial class AuthProgressViewModel : ObservableObject
{
    public Func<Task>? OnCancellationRequested { get; set; }

    [RelayCommand]
    private Task NotifyCancellation()
    {
        return OnCancellationRequested?.Invoke() ?? Task.CompletedTask;
    }
}
