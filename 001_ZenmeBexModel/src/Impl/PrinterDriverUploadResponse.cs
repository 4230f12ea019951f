using System.Text.Json.Serialization.Metadata;

namespace ZenmeBex.Model.Impl;

public sealed class PrinterDriverUploadResponse : IJsonSerializable<PrinterDriverUploadResponse>
{
	/// <summary>
	/// Metadata comes from DriverResponseJsonContext; the parameterless constructor gives IsSuccess
	/// false and Message null.
	/// </summary>
	public static JsonTypeInfo<PrinterDriverUploadResponse> TypeInfo => JsonContext.DriverResponseJsonContext.Default.PrinterDriverUploadResponse;
	public bool IsSuccess { get; set; }
	public string? Message { get; set; }

	public PrinterDriverUploadResponse()
	{
	}

	public PrinterDriverUploadResponse(bool isSuccess, string? message)
	{
		IsSuccess = isSuccess;
		Message = message;
	}
}
