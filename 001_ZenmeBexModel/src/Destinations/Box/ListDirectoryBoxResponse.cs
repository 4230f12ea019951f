/*
 * JSON folder listing; each item in "entries" maps to a BoxDirectory.
 */
namespace ZenmeBex.Model.Destinations.Box;

using System.Text.Json.Serialization;

public sealed class ListDirectoryBoxResponse
{
	[JsonPropertyName("entries")]
	public List<BoxDirectory>? Entries { get; set; }
}
