using ZenmeBex.Model.Impl;
using System.Text.Json.Serialization;

namespace ZenmeBex.Model.JsonContext
{
    [JsonSerializable(typeof(PurgeRequest))]
    public sealed partial class PurgeRequestJsonContext : JsonSerializerContext
    {
    }
}
