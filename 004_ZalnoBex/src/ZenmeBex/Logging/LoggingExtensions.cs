/*
 * Sets up file logging through NLog and hooks the process-wide exception events into the same
 * logger. ConfigureLogging runs while the host is built, and RegisterGlobalExceptionLogging takes
 * the built service provider, so it is called afterwards.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;

namespace ZenmeBex.Logging;

public static class LoggingExtensions
{
    /// <summary>
    /// Logs into "{name}.log" in the log directory, at the levels of the configuration's "Logging"
    /// section.
    /// </summary>
    public static ILoggingBuilder ConfigureLogging(this ILoggingBuilder builder, IConfiguration configuration,
        string logDirectory, string name)
    {
        var config = new LoggingConfiguration();
        // The file rolls over at 10 MiB (10 * 1024 * 1024 bytes), and at most five archived files
        // are kept.
        var file = new FileTarget("file")
        {
            FileName = Path.Join(logDirectory, $"{name}.log"),
            Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
            ArchiveAboveSize = 10 * 1024 * 1024,
            MaxArchiveFiles = 5
        };
        // NLog passes every level, and the "Logging" section added below decides which messages
        // arrive.
        config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, file);

        // Removing the default providers leaves NLog as the only output.
        builder.ClearProviders();
        builder.AddConfiguration(configuration.GetSection("Logging"));
        builder.AddNLog(config);
        return builder;
    }

    /// <summary>
    /// Logs the exceptions that nothing caught: unhandled ones and those of unobserved tasks.
    /// </summary>
    public static void RegisterGlobalExceptionLogging<T>(this IServiceProvider services)
    {
        var logger = services.GetRequiredService<ILogger<T>>();
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            logger.LogCritical(args.ExceptionObject as Exception, "Unhandled exception");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            logger.LogError(args.Exception, "Unobserved task exception");
            // Marking the exception observed keeps the runtime from escalating it after it has
            // been logged.
            args.SetObserved();
        };
    }
}
