namespace ZenmeBex.Model.Destinations.OneDrive;

using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.Model.JsonContext;

/// <summary>
/// A SharePoint site as Graph returns it; only its id is read.
/// </summary>
public sealed class OneDriveSite : IJsonSerializable<OneDriveSite>
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }

	public static JsonTypeInfo<OneDriveSite> TypeInfo => OneDriveJsonContext.Default.OneDriveSite;
}
