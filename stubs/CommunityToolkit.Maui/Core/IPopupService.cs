// Stand-in for CommunityToolkit.Maui.Core.IPopupService and the toolkit's PopupService: shows the popup
// that AddTransientPopup paired with a view model, on the page of the application's first window.
using System.Collections.Concurrent;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Core;

public interface IPopupService
{
    /// <summary>
    /// The type parameter takes any type here, whereas the toolkit's IPopupService requires
    /// TViewModel to implement INotifyPropertyChanged.
    /// </summary>
    void ShowPopup<TViewModel>();

    void ShowPopup<TViewModel>(Action<TViewModel> onPresenting);

    Task<object?> ShowPopupAsync<TViewModel>(CancellationToken token = default);

    /// <summary>Closes the popup this service showed last that is still open.</summary>
    void ClosePopup(object? result = null);

    Task ClosePopupAsync(object? result = null, CancellationToken token = default);
}

internal sealed class PopupService : IPopupService
{
    private static readonly ConcurrentDictionary<Type, Type> PopupTypes = new();

    private readonly IServiceProvider _services;
    private readonly List<Popup> _shown = [];

    public PopupService(IServiceProvider services)
    {
        _services = services;
    }

    internal static void Pair(Type viewModelType, Type popupType) => PopupTypes[viewModelType] = popupType;

    public void ShowPopup<TViewModel>() => _ = Show<TViewModel>(null, default);

    public void ShowPopup<TViewModel>(Action<TViewModel> onPresenting) => _ = Show(onPresenting, default);

    public Task<object?> ShowPopupAsync<TViewModel>(CancellationToken token = default) => Show<TViewModel>(null, token);

    public void ClosePopup(object? result = null) => TakeLastOpen()?.Close(result);

    public Task ClosePopupAsync(object? result = null, CancellationToken token = default)
        => TakeLastOpen()?.CloseAsync(result, token) ?? Task.CompletedTask;

    private Task<object?> Show<TViewModel>(Action<TViewModel>? onPresenting, CancellationToken token)
    {
        if (!PopupTypes.TryGetValue(typeof(TViewModel), out var popupType))
        {
            throw new InvalidOperationException($"No popup is registered for {typeof(TViewModel).Name}; register it with AddTransientPopup.");
        }

        var popup = (Popup)_services.GetRequiredService(popupType);
        if (onPresenting is not null)
        {
            if (popup.BindingContext is not TViewModel viewModel)
            {
                throw new InvalidOperationException($"{popupType.Name}'s BindingContext is not a {typeof(TViewModel).Name}.");
            }
            onPresenting(viewModel);
        }

        var page = Application.Current?.Windows.FirstOrDefault()?.Page
            ?? throw new InvalidOperationException("The application has no window to show the popup in.");
        var shown = popup.Show(page, token);
        lock (_shown)
        {
            _shown.Add(popup);
        }
        return shown;
    }

    private Popup? TakeLastOpen()
    {
        lock (_shown)
        {
            _shown.RemoveAll(p => !p.IsOpen);
            var last = _shown.LastOrDefault();
            if (last is not null)
            {
                _shown.Remove(last);
            }
            return last;
        }
    }
}
