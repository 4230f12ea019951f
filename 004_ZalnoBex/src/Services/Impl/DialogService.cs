/*
 * Shows popups and alerts on the application's main page, moving the call to the main thread when
 * invoked from another thread.
 */
using CommunityToolkit.Maui.Views;

namespace ZalnoBex.Services.Impl;

internal sealed class DialogService : IDialogService
{
    private readonly Application _application;
    
    public DialogService(IApplication application)
    {
        // The injected IApplication must be a MAUI Application; any other implementation makes
        // this cast throw at construction.
        _application = (Application)application;
    }
    
    /// <summary>
    /// Read on each call, so a replaced main page is picked up; a null main page throws instead of
    /// showing nothing.
    /// </summary>
    private Page CurrentPage => _application.MainPage ?? throw new InvalidOperationException("Application.Current.MainPage cannot be null.");

    /// <inheritdoc />
    public Task<object?> ShowPopupAsync(Popup popup, CancellationToken cancellationToken = default)
    {
        if (!MainThread.IsMainThread)
            return MainThread.InvokeOnMainThreadAsync(() => CurrentPage.ShowPopupAsync(popup, cancellationToken));
        return CurrentPage.ShowPopupAsync(popup, cancellationToken);
    }

    public Task ShowAlertAsync(string title, string message, string buttonText)
    {
        if (!MainThread.IsMainThread)
            return MainThread.InvokeOnMainThreadAsync(() => CurrentPage.DisplayAlert(title, message, buttonText));
        return CurrentPage.DisplayAlert(title, message, buttonText);
    }
}
