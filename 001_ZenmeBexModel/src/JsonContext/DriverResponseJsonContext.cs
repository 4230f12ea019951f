using ZenmeBex.Model.Impl;
using System.Text.Json.Serialization;

namespace ZenmeBex.Model.JsonContext
{
    [JsonSerializable(typeof(PrinterDriverUploadResponse))]
    public sealed partial class DriverResponseJsonContext : JsonSerializerContext
    {
    }
}
