using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZenmeBex.Event;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers.Impl;

namespace ZalnoBex.ViewModels;

/// <summary>
/// The verification code popup. Its commands only publish <see cref="SubmitCodeEvent"/> and
/// <see cref="CancelCodeEvent"/>; the code service that answers them holds this view model, so this
/// one cannot hold the service.
/// </summary>
public sealed partial class CodeViewModel : ObservableObject
{
    private const string ShowCodeIcon = "ic_visibility.png";
    private const string HideCodeIcon = "ic_visibility_off.png";

    private readonly IEventBus _eventBus;

    [ObservableProperty] private string _code = "";
    [ObservableProperty] private int _codeLength;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VisibilityButtonIcon))] private bool _hidePassword = true;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// The button shows what a click does: reveal the hidden code, or hide it again.
    /// </summary>
    public string VisibilityButtonIcon => HidePassword ? ShowCodeIcon : HideCodeIcon;

    public CodeViewModel(IEventBus eventBus)
    {
        _eventBus = eventBus;
    }

    /// <summary>
    /// A new code length means a new popup, so an error left from the last one is cleared.
    /// </summary>
    partial void OnCodeLengthChanged(int value)
    {
        ErrorMessage = null;
    }

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        HidePassword = !HidePassword;
    }

    /// <summary>
    /// A code of the wrong length is answered in the popup and not submitted.
    /// </summary>
    [RelayCommand]
    private void Submit()
    {
        if ((Code?.Trim().Length ?? 0) != CodeLength)
        {
            ErrorMessage = OAuthUtils.InvalidCodeMessage;
            return;
        }

        ErrorMessage = null;
        Code = Code!.Trim();
        _eventBus.Event(new SubmitCodeEvent());
    }

    [RelayCommand]
    private void Cancel()
    {
        ErrorMessage = null;
        _eventBus.Event(new CancelCodeEvent());
    }
}
