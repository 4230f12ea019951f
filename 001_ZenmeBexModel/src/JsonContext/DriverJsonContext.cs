using System.Text.Json.Serialization;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Model.JsonContext;

[JsonSerializable(typeof(Driver))]
public sealed partial class DriverJsonContext : JsonSerializerContext
{
}
