/*
 * Carries one job's printer ID, target file name, input path, display name, owner and file size,
 * all required, plus optional raw IPP attribute bytes.
 */
namespace ZenmeBex.Ipc.Models;

public sealed class TerminalServerJobInfo
{
    public required int PrinterId { get; set; }
    public required string TargetFileName { get; set; }
    public required string InputFilePath { get; set; }
    public required string DisplayName { get; set; }
    public required string JobOwner { get; set; }
    public required long JobFileSize { get; set; }
    public byte[]? IppAttributeData { get; set; }
}
