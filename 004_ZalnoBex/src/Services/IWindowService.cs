/*
 * Sends the window to the tray or brings it to the front, asynchronously.
 */
namespace ZalnoBex.Services;

public interface IWindowService
{
    Task ToTrayAsync();
    Task ToFrontAsync();
}
