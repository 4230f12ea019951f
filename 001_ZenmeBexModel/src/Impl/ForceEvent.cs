/*
 * Implements IForceEvent with a single Name mapped to JSON "name".
 */
namespace ZenmeBex.Model.Impl;

using System.Text.Json.Serialization;

public class ForceEvent: IForceEvent
{
	[JsonPropertyName("name")]
	public string Name { get; set; } = null!;
}
