/*
 * Describes one job file for upload: all six properties are required, so an object initializer
 * must set each one.
 */
namespace ZenmeBex.Model.Persistent;

public sealed class FileUploadInfo
{
	public required int SpoolerId { get; set; }
	public required string TargetFileName { get; set; }
	public required string InputFilePath { get; set; }
	public required string DisplayName { get; set; }
	public required string JobOwner { get; set; }
	public required long JobFileSize { get; set; }
}
