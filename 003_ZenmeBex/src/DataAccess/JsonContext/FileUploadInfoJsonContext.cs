using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.PrinterManagement;

namespace ZenmeBex.DataAccess.JsonContext;

[JsonSerializable(typeof(List<FileUploadInfo>))]
[JsonSerializable(typeof(ICollection<FileUploadInfo>))]
public sealed partial class FileUploadInfoJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
}
