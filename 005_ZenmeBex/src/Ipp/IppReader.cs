/*
 * Reads IPP binary values from a stream: single bytes, big-endian 16- and 32-bit integers, and
 * byte arrays that must be filled completely. Each method throws EndOfStreamException when the
 * stream runs out before the value is complete.
 */
using System;
using System.IO;

namespace ZenmeBex.Ipp;

internal class IppReader
{
    private readonly Stream _stream;

    public IppReader(Stream stream)
    {
        _stream = stream;
    }

    public byte ReadByte()
    {
        var value = _stream.ReadByte();
        if (value == -1)
        {
            throw new EndOfStreamException();
        }
        return Convert.ToByte(value);
    }

    public short ReadInt16()
    {
        var buffer = new byte[2];
        Read(buffer, 0, 2);
        // IPP integers are big-endian. Reversing puts the bytes in the order BitConverter expects
        // on a little-endian host.
        Array.Reverse(buffer);
        return BitConverter.ToInt16(buffer, 0);
    }

    public int ReadInt32()
    {
        var buffer = new byte[4];
        Read(buffer, 0, 4);
        Array.Reverse(buffer);
        return BitConverter.ToInt32(buffer, 0);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so the loop reads until length bytes are in
    /// place. A read of 0 means the stream ended and throws instead of looping forever.
    /// </summary>
    public void Read(byte[] array, int idx, int length)
    {
        var total = 0;
        while (total < length)
        {
            var previousTotal = total;
            total += _stream.Read(array, idx + total, length - total);
            if (previousTotal == total)
            {
                throw new EndOfStreamException();
            }
        }
    }
}
