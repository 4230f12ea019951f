using ZenmeBex.Model.Impl;
using System.Text.Json.Serialization;

namespace ZenmeBex.Model.JsonContext
{
    [JsonSerializable(typeof(Ping))]
    public sealed partial class PingJsonContext : JsonSerializerContext
    {
    }
}
