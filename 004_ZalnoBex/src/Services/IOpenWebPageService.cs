/*
 * Abstracts opening a web page from a URL as an awaitable task.
 */
namespace ZalnoBex.Services;

public interface IOpenWebPageService
{
    Task OpenWebPage(string url);
}
