/*
 * Navigates to content pages, either from a route string or by page type, where the type must
 * derive from ContentPage and may come with named parameters.
 */
namespace ZalnoBex.Services;

public interface IRouterService
{
    [Obsolete("Use one of the generic overloads instead.")]
    Task Route(string routeUrl);

    Task Route<T>() where T : ContentPage;
    Task Route<T>(IDictionary<string, object> parameters) where T : ContentPage;
    Task ChangeLocation<T>() where T : ContentPage;
    Task ChangeLocation<T>(IDictionary<string, object> parameters) where T : ContentPage;
}
