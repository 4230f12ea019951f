using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace ZenmeBex.FileDelivery.Impl.MicrosoftGraph;

[JsonSerializable(typeof(UploadSessionRequest))]
[JsonSerializable(typeof(UploadSessionResponse))]
[JsonSerializable(typeof(SiteWebUrlResponse))]
[JsonSerializable(typeof(GraphErrorResponse))]
[JsonSerializable(typeof(DriveInfoResponse))]
[JsonSerializable(typeof(DriveFileResponse))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public sealed partial class MicrosoftGraphJsonContext : JsonSerializerContext
{
}
