/*
 * Opens a web page on Windows by building an open-page command for the URL and running it through
 * CommandHelper.
 */
using ZenmeBex.Utils;

namespace ZalnoBex.Services.Impl
{
    /// <summary>
    /// Windows implementation of OpenWebPageService
    /// </summary>
    public class WindowsOpenWebPageService: IOpenWebPageService
    {
        /// <inheritdoc />
        public async Task OpenWebPage(string url)
        {
            await CommandHelper.ExecuteCommand(CommandHelper.CreateOpenWebPageCommand(url));
        }
    }
}
