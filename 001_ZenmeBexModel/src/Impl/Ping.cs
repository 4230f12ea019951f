/*
 * Carries an optional Source and exposes PingJsonContext's metadata as TypeInfo for
 * System.Text.Json.
 */
using System.Text.Json.Serialization.Metadata;

namespace ZenmeBex.Model.Impl;

using System.Text.Json.Serialization;
using JsonContext;

public sealed class Ping : IJsonSerializable<Ping>
{
	public string? Source { get; set; }

	public static JsonTypeInfo<Ping> TypeInfo => PingJsonContext.Default.Ping;
}
