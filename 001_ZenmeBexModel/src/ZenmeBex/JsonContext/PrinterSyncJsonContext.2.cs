using System.Text.Json.Serialization;
using ZenmeBex.Model.Persistent;
using System.Text.Json;

namespace ZenmeBex.JsonContext;

[JsonSerializable(typeof(PrinterSyncRetryInfo))]
public sealed partial class PrinterSyncJsonContext : JsonSerializerContext
{
}
