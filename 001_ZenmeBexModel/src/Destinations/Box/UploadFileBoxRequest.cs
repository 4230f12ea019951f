/*
 * JSON metadata for a file upload: the file's name and its parent folder.
 */
namespace ZenmeBex.Model.Destinations.Box;

using System.Text.Json.Serialization;

public sealed class UploadFileBoxRequest
{
	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("parent")]
	public BoxDirectory? Parent { get; set; }
}
