using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ZenmeBex.Print.Ipp.Protocol;

namespace ZenmeBex.Ipp;

/// <summary>
/// Turns a print job's IPP attributes into bytes and back, in the IPP encoding (one job group).
/// </summary>
public static class JobAttributesSerializer
{
    public static ValueTask<byte[]> SerializeJobAttributesAsync(IList<Print.Ipp.Protocol.IppHeader> attributes)
    {
        var message = new IppMessage();
        message.Groups.Add(new IppGroup(IppMessage.JobGroup, new List<Print.Ipp.Protocol.IppHeader>(attributes)));
        return ValueTask.FromResult(message.ToBytes());
    }

    public static ValueTask<List<Print.Ipp.Protocol.IppHeader>> DeserializeJobAttributesAsync(byte[] data)
    {
        using var stream = new MemoryStream(data);
        return ValueTask.FromResult(IppMessage.Read(stream).Attributes(IppMessage.JobGroup));
    }
}
