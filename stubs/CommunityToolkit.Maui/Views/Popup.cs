// Stand-in for CommunityToolkit.Maui.Views.Popup and PopupExtensions.ShowPopupAsync.
// A popup is shown by the window that holds the page: the platform window's handler gets the command
// "ShowPopup" (and "ClosePopup") with the popup as argument. The task that showed it completes with
// the value passed to Close.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Views;

public class Popup : ContentView
{
    /// <summary>Handler command that asks the platform window to show a popup (argument: the popup).</summary>
    internal const string ShowPopupCommand = "ShowPopup";

    /// <summary>Handler command that asks the platform window to remove a popup (argument: the popup).</summary>
    internal const string ClosePopupCommand = "ClosePopup";

    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(Popup), Colors.White);

    public static readonly BindableProperty CanBeDismissedByTappingOutsideOfPopupProperty =
        BindableProperty.Create(nameof(CanBeDismissedByTappingOutsideOfPopup), typeof(bool), typeof(Popup), true);

    private readonly object _gate = new();
    private TaskCompletionSource<object?>? _result;
    private IElementHandler? _windowHandler;
    private CancellationTokenRegistration _cancellation;

    /// <summary>The popup's background colour.</summary>
    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    /// <summary>Whether a tap outside the popup closes it (with a null result).</summary>
    public bool CanBeDismissedByTappingOutsideOfPopup
    {
        get => (bool)GetValue(CanBeDismissedByTappingOutsideOfPopupProperty);
        set => SetValue(CanBeDismissedByTappingOutsideOfPopupProperty, value);
    }

    /// <summary>Raised once the window shows the popup.</summary>
    public event EventHandler? Opened;

    /// <summary>Whether the popup is shown.</summary>
    internal bool IsOpen
    {
        get { lock (_gate) return _result is not null; }
    }

    /// <summary>Closes the popup; the task that showed it completes with <paramref name="result"/>.</summary>
    public void Close(object? result = null) => CloseCore(result, canceled: false);

    /// <inheritdoc cref="Close"/>
    public Task CloseAsync(object? result = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        CloseCore(result, canceled: false);
        return Task.CompletedTask;
    }

    protected virtual void OnOpened() => Opened?.Invoke(this, EventArgs.Empty);

    internal Task<object?> Show(Page page, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var handler = page.Window?.Handler
            ?? throw new InvalidOperationException("The page is in no window, so there is nowhere to show the popup.");
        var result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (_result is not null)
            {
                throw new InvalidOperationException("The popup is already shown.");
            }
            _result = result;
            _windowHandler = handler;
        }

        Parent = page;
        handler.Invoke(ShowPopupCommand, this);
        _cancellation = token.Register(() => CloseCore(null, canceled: true));
        OnOpened();
        return result.Task;
    }

    private void CloseCore(object? result, bool canceled)
    {
        TaskCompletionSource<object?>? pending;
        IElementHandler? handler;
        lock (_gate)
        {
            (pending, handler) = (_result, _windowHandler);
            (_result, _windowHandler) = (null, null);
        }
        if (pending is null)
        {
            return;
        }

        _cancellation.Dispose();
        handler?.Invoke(ClosePopupCommand, this);
        Parent = null;
        if (canceled)
        {
            pending.TrySetCanceled();
        }
        else
        {
            pending.TrySetResult(result);
        }
    }
}

public static class PopupExtensions
{
    /// <summary>Shows the popup over the page's window; completes with the value passed to <see cref="Popup.Close"/>.</summary>
    public static Task<object?> ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
        => popup.Show(page, token);
}
