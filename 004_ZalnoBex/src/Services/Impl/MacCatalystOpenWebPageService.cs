/*
 * Opens a URL by running /usr/bin/open with the URL as its argument; the call cannot be cancelled.
 */
using ZenmeBex.PrinterManagement;

namespace ZalnoBex.Services.Impl;

public class MacCatalystOpenWebPageService: IOpenWebPageService
{
    public async Task OpenWebPage(string url)
    {
        await CommandHelper.ExecuteCommandAsync("/usr/bin/open", CancellationToken.None, url);
    }
}
