/*
 * Builds LPD settings for a listener on loopback port 515 that caches under the app's LPD folder.
 * On Windows only, it also sets the encoding to the current culture's ANSI code page.
 */
using System.Globalization;
using System.Runtime.InteropServices;

using ZenmeBex.Print.Lpd;

namespace ZenmeBex.Service.Service.Impl;

public class LpdConfigurationSupplier(IAppFolderSupplier paths) : ILpdConfigurationSupplier
{
    public LpdConfiguration GetLpdConfiguration()
    {
        var config = new LpdConfiguration
        {
            Ip = "127.0.0.1",
            Port = 515,
            CacheFolder = paths.LpdPath
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            config.Encoding = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
        }

        return config;
    }
}
