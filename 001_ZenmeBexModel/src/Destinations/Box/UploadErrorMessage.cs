/*
 * JSON error body whose "message" field is the only one mapped.
 */
namespace ZenmeBex.Model.Destinations.Box;

using System.Text.Json.Serialization;

public sealed class UploadErrorMessage
{
	[JsonPropertyName("message")]
	public string? Message { get; set; }
}
