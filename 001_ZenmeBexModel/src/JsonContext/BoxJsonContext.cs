using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenmeBex.Model.JsonContext;

[JsonSerializable(typeof(Destinations.Box.BoxDirectory))]
[JsonSerializable(typeof(Destinations.Box.UploadErrorMessage))]
[JsonSerializable(typeof(Destinations.Box.UploadFileBoxResponse))]
[JsonSerializable(typeof(Destinations.Box.UploadFileBoxRequest))]
[JsonSerializable(typeof(Destinations.Box.ListDirectoryBoxResponse))]
[JsonSerializable(typeof(Destinations.Box.CreateDirectoryBoxResponse))]
[JsonSerializable(typeof(Destinations.Box.CreateDirectoryBoxRequest))]
public sealed partial class BoxJsonContext : JsonSerializerContext
{
}
