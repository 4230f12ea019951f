using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenmeBex.Print;

/// <summary>
/// Hands out loggers to the print library's static parts; silent until a factory is set.
/// </summary>
public static class LogManager
{
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    public static void SetLoggerFactory(ILoggerFactory factory)
    {
        _factory = factory;
    }

    public static ILogger<T> CreateLogger<T>() => _factory.CreateLogger<T>();
}
