/*
 * JSON shape of a Box folder: its "id" and "name" fields.
 */
namespace ZenmeBex.Model.Destinations.Box;

using System.Text.Json.Serialization;

public sealed class BoxDirectory
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }

	[JsonPropertyName("name")]
	public string? Name { get; set; }
}
