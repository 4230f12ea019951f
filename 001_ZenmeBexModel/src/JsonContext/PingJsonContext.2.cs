using System.Text.Json;
using System.Text.Json.Serialization;
using ZenmeBex.Model.Impl;

namespace ZenmeBex.Model.JsonContext;

[JsonSerializable(typeof(Ping))]
public sealed partial class PingJsonContext : JsonSerializerContext
{
}
