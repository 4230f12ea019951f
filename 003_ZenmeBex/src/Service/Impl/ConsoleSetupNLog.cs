using NLog;
using NLog.Config;
using NLog.Targets;

namespace ZenmeBex.Service.Impl;

public class ConsoleSetupNLog : ISetupNLog
{
    public void Setup()
    {
        var config = new LoggingConfiguration();

        // Target where to log to: Console
        var logconsole = new ConsoleTarget("consoleTarget")
        {
            Layout = "${longdate} level=${level} callsite=${callsite} message=${message}"
        };

        // Rules for mapping loggers to targets
        config.AddRule(LogLevel.Trace, LogLevel.Fatal, logconsole);

        // Apply config
        LogManager.Configuration = config;

        // Logged after the configuration is assigned, so this message goes through the new console
        // target.
        LogManager.GetCurrentClassLogger().Info("NLOG setup completed");
    }
}
