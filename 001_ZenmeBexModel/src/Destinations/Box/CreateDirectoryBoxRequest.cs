/*
 * JSON request giving a new folder's name and its parent folder.
 */
namespace ZenmeBex.Model.Destinations.Box;

using System.Text.Json.Serialization;

public sealed class CreateDirectoryBoxRequest
{
	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("parent")]
	public BoxDirectory? Parent { get; set; }
}
