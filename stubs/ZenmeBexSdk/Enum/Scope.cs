// Stand-in for the maker's SDK: where a print spooler delivers its jobs.
namespace ZenmeBex.Sdk.Enum;

public enum Scope
{
    Public,
    Remote,
    VirtualPrinter,
}

public static class ScopeHelper
{
    public static string ToMessage(this Scope scope) => scope switch
    {
        Scope.Public => "Public print queue",
        Scope.Remote => "Remote destination",
        Scope.VirtualPrinter => "Virtual printer",
        _ => scope.ToString(),
    };
}
