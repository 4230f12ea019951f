/*
 * JSON reply to folder creation; the new folder's "id" is the only field mapped.
 */
namespace ZenmeBex.Model.Destinations.Box;

using System.Text.Json.Serialization;

public sealed class CreateDirectoryBoxResponse
{
	[JsonPropertyName("id")]
	public string? Id { get; set; }
}
