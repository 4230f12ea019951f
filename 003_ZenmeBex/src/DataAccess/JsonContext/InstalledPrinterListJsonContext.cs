using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.Model.Persistent;

namespace ZenmeBex.DataAccess.JsonContext;

[JsonSerializable(typeof(List<InstalledPrinter>))]
[JsonSerializable(typeof(ICollection<InstalledPrinter>))]
public sealed partial class InstalledPrinterListJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
}
