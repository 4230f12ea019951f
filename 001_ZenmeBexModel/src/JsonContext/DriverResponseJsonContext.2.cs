using System.Text.Json.Serialization;
using ZenmeBex.Model.Impl;
using System.Text.Json;

namespace ZenmeBex.Model.JsonContext;

[JsonSerializable(typeof(PrinterDriverUploadResponse))]
public sealed partial class DriverResponseJsonContext : JsonSerializerContext
{
}
