using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.DataAccess.JsonContext;

[JsonSerializable(typeof(List<InstalledDriver>))]
[JsonSerializable(typeof(ICollection<InstalledDriver>))]
public sealed partial class InstalledDriverListJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
}
