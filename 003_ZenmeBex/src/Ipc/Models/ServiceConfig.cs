/*
 * Service settings. CreateDefault returns an instance with both flags at their default, false.
 */
namespace ZenmeBex.Ipc.Models;

public sealed class ServiceConfig
{
    public static ServiceConfig CreateDefault()
    {
        return new ServiceConfig();
    }

    public bool ManagePrinters { get; init; }

    public bool IsTerminalServer { get; init; }
}
