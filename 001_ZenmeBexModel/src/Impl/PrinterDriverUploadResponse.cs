/*
 * Success flag and optional message for a driver upload, with System.Text.Json metadata from
 * DriverResponseJsonContext as TypeInfo; Success and Error build the two cases.
 */
using System.Text.Json.Serialization.Metadata;

namespace ZenmeBex.Model.Impl;

public sealed class PrinterDriverUploadResponse : IJsonSerializable<PrinterDriverUploadResponse>
{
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

	public static PrinterDriverUploadResponse Success() => new(true, null);

	public static PrinterDriverUploadResponse Error(string message) => new(false, message);

	/// <summary>
	/// True for a failed upload, with its message (a general one when the worker gave none).
	/// </summary>
	public bool HasErrorMessage([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? errorMessage)
	{
		// The result is null only on success, even when that success carries a Message; e.g.
		// IsSuccess false with Message null yields "Driver upload failed".
		errorMessage = IsSuccess ? null : Message ?? "Driver upload failed";
		return errorMessage is not null;
	}
}
