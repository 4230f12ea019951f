/*
 * JSON models for Microsoft Graph bodies. Each top-level model implements IJsonSerializable and
 * points TypeInfo at MicrosoftGraphJsonContext, so serialization uses source-generated metadata
 * instead of reflection.
 */
using System.Text.Json.Serialization.Metadata;
using ZenmeBex.FileDelivery.Impl.MicrosoftGraph;
using ZenmeBex.Model;

namespace ZenmeBex.FileDelivery.Impl;

/// <summary>
/// Request body carrying a file's Name and its FileSize in bytes.
/// </summary>
public sealed class UploadSessionRequest : IJsonSerializable<UploadSessionRequest>
{
    public string? Name { get; set; }
    public long FileSize { get; set; }

    public static JsonTypeInfo<UploadSessionRequest> TypeInfo => MicrosoftGraphJsonContext.Default.UploadSessionRequest;
}

/// <summary>
/// UploadUrl is null when the response lacks it.
/// </summary>
public sealed class UploadSessionResponse : IJsonSerializable<UploadSessionResponse>
{
    public string? UploadUrl { get; set; }

    public static JsonTypeInfo<UploadSessionResponse> TypeInfo => MicrosoftGraphJsonContext.Default.UploadSessionResponse;
}

public sealed class SiteWebUrlResponse : IJsonSerializable<SiteWebUrlResponse>
{
    public string? WebUrl { get; set; }

    public static JsonTypeInfo<SiteWebUrlResponse> TypeInfo => MicrosoftGraphJsonContext.Default.SiteWebUrlResponse;
}

/// <summary>
/// Error is null when the body carries no error object.
/// </summary>
public sealed class GraphErrorResponse : IJsonSerializable<GraphErrorResponse>
{
    public GraphError? Error { get; set; }

    public static JsonTypeInfo<GraphErrorResponse> TypeInfo => MicrosoftGraphJsonContext.Default.GraphErrorResponse;
}

/// <summary>
/// Has no TypeInfo of its own; it is read only as part of GraphErrorResponse.
/// </summary>
public sealed class GraphError
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}

public sealed class DriveInfoResponse : IJsonSerializable<DriveInfoResponse>
{
    public string? Id { get; set; }

    public static JsonTypeInfo<DriveInfoResponse> TypeInfo => MicrosoftGraphJsonContext.Default.DriveInfoResponse;
}

/// <summary>
/// Only Id and Name are read; other response fields are ignored.
/// </summary>
public sealed class DriveFileResponse : IJsonSerializable<DriveFileResponse>
{
    public string? Id { get; set; }
    public string? Name { get; set; }

    public static JsonTypeInfo<DriveFileResponse> TypeInfo => MicrosoftGraphJsonContext.Default.DriveFileResponse;
}
