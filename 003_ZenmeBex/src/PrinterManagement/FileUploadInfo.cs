/*
 * Describes one print job file handed to the print queue, and converts it to and from a stashed
 * form. The scalar fields are copied unchanged both ways, while the IPP attribute list is
 * serialized on the way out and deserialized on the way back. A null attribute list stays null in
 * both directions, since the serializer is only called when attributes are present.
 */
using ZenmeBex.Ipp;
using ZenmeBex.Print.Ipp.Protocol;

namespace ZenmeBex.PrinterManagement;

public sealed class FileUploadInfo
{
	public required int PrinterId { get; set; }
	public required string TargetFileName { get; set; }
	public required string InputFilePath { get; set; }
	public required string DisplayName { get; set; }
	public required string JobOwner { get; set; }
	public required long JobFileSize { get; set; }
	/// <summary>
	/// Optional; null means the job carries no IPP attributes.
	/// </summary>
	public List<IppHeader>? IppAttributes { get; set; }

	/// <summary>
	/// Write-only alias that forwards to PrinterId; it has no getter, so reads must use PrinterId.
	/// </summary>
	[Obsolete("Use PrinterId instead")]
	public int SpoolerId
	{
		set => PrinterId = value;
	}
}

public static class FileUploadInfoExtensions
{
	public static async ValueTask<StashedFileUploadInfo> ToStashedFileUploadInfo(this FileUploadInfo uploadInfo)
	{
		var stashedInfo = new StashedFileUploadInfo
		{
			PrinterId = uploadInfo.PrinterId,
			TargetFileName = uploadInfo.TargetFileName,
			InputFilePath = uploadInfo.InputFilePath,
			DisplayName = uploadInfo.DisplayName,
			JobOwner = uploadInfo.JobOwner,
			JobFileSize = uploadInfo.JobFileSize
		};
		if (uploadInfo.IppAttributes != null)
			stashedInfo.SerializedIppAttributes = await JobAttributesSerializer.SerializeJobAttributesAsync(uploadInfo.IppAttributes).ConfigureAwait(false);
		return stashedInfo;
	}

	public static async ValueTask<FileUploadInfo> ToFileUploadInfo(this StashedFileUploadInfo stashedInfo)
	{
		var uploadInfo = new FileUploadInfo
		{
			PrinterId = stashedInfo.PrinterId,
			TargetFileName = stashedInfo.TargetFileName,
			InputFilePath = stashedInfo.InputFilePath,
			DisplayName = stashedInfo.DisplayName,
			JobOwner = stashedInfo.JobOwner,
			JobFileSize = stashedInfo.JobFileSize
		};
		if (stashedInfo.SerializedIppAttributes != null)
			uploadInfo.IppAttributes = await JobAttributesSerializer.DeserializeJobAttributesAsync(stashedInfo.SerializedIppAttributes).ConfigureAwait(false);
		return uploadInfo;
	}
}
