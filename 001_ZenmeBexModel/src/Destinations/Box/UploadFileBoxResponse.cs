/*
 * JSON upload reply; only the created file's "id" is mapped.
 */
namespace ZenmeBex.Model.Destinations.Box;

using System.Text.Json.Serialization;

public sealed class UploadFileBoxResponse
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }
}
