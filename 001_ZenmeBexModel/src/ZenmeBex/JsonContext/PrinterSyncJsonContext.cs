namespace ZenmeBex.JsonContext;

using System.Text.Json.Serialization;
using ZenmeBex.Model.Persistent;

[JsonSerializable(typeof(PrinterSyncRetryInfo))]
public sealed partial class PrinterSyncJsonContext: JsonSerializerContext
{
}
