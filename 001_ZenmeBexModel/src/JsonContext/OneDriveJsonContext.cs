using System.Text.Json.Serialization;
using ZenmeBex.Model.Destinations.OneDrive;

namespace ZenmeBex.Model.JsonContext;

[JsonSerializable(typeof(OneDriveSite))]
public sealed partial class OneDriveJsonContext : JsonSerializerContext
{
}
