// Stand-in for CommunityToolkit.Maui's AppBuilderExtensions and ServiceCollectionExtensions:
// UseMauiCommunityToolkit and AddTransientPopup, as MauiProgram calls them.
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>Registers the toolkit's services (the popup service).</summary>
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
    {
        builder.Services.TryAddSingleton<IPopupService, PopupService>();
        return builder;
    }
}

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers a popup and its view model as transient services and pairs them, so that
    /// <see cref="IPopupService"/> shows a <typeparamref name="TPopup"/> for <typeparamref name="TViewModel"/>.
    /// </summary>
    public static IServiceCollection AddTransientPopup<TPopup, TViewModel>(this IServiceCollection services)
        where TPopup : Popup
        where TViewModel : class
    {
        PopupService.Pair(typeof(TViewModel), typeof(TPopup));
        services.AddTransient<TPopup>();
        services.AddTransient<TViewModel>();
        return services;
    }
}
