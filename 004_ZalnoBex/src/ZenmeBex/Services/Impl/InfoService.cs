/*
 * Writes one information line naming the running app, its version, the machine, the OS and runtime
 * versions and the user.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace ZenmeBex.Services.Impl
{
    /// <summary>
    /// Logs the app's version and the machine it runs on.
    /// </summary>
    public class InfoService : IInfoService
    {
        private readonly ILogger<InfoService> _logger;

        public InfoService(ILogger<InfoService> logger)
        {
            _logger = logger;
        }

        public void LogAppInfo()
        {
            // The entry assembly can be null when managed code is called from an unmanaged host;
            // the executing assembly is used then.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            _logger.LogInformation("{App} {Version} on {Machine} ({OS}, .NET {Runtime}), user {User}",
                assembly.GetName().Name, assembly.GetName().Version, Environment.MachineName,
                Environment.OSVersion, Environment.Version, Environment.UserName);
        }
    }
}
