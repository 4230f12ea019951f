/*
 * Carries the path in PurgeTicketPath and exposes PurgeRequestJsonContext metadata as TypeInfo for
 * System.Text.Json serialization.
 */
using System.Text.Json.Serialization.Metadata;

namespace ZenmeBex.Model.Impl;

using JsonContext;

public sealed class PurgeRequest : IPurgeRequest, IJsonSerializable<PurgeRequest>
{
	public string? PurgeTicketPath { get; set; }

	public static JsonTypeInfo<PurgeRequest> TypeInfo => PurgeRequestJsonContext.Default.PurgeRequest;
}
