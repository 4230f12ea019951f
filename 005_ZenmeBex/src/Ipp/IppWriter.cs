using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ZenmeBex.Ipp;

internal class IppWriter
{
    private readonly MemoryStream _stream;

    public IppWriter(MemoryStream stream)
    {
        _stream = stream;
    }

    public void Write(short value)
    {
        var buffer = BitConverter.GetBytes(value);
        Array.Reverse(buffer);
        _stream.Write(buffer, 0, buffer.Length);
    }

    public void Write(int value)
    {
        var buffer = BitConverter.GetBytes(value);
        Array.Reverse(buffer);
        _stream.Write(buffer, 0, buffer.Length);
    }

    public void Write(byte value)
    {
        _stream.WriteByte(value);
    }

    public void Write(string value, Encoding encoding)
    {
        var buffer = encoding.GetBytes(value);
        _stream.Write(buffer, 0, buffer.Length);
    }

    /// <remarks>
    /// https://tools.ietf.org/html/rfc2910
    /// 3.1.5 Attribute
    /// 
    /// Each attribute consists of a 1-octet value tag, followed by a
    /// variable number of octets that are an encoding of the attribute
    /// name and value.  The name field of an attribute has a 2-octet name-
    /// length which specifies the length of the attribute name, followed by
    /// the name which is a case-sensitive textual identifier.
    /// 
    /// The value field of an attribute has a 2-octet value-length which
    /// specifies the length of the attribute value, followed by the value.
    /// 
    /// The value-length and value fields are composed by the attribute
    /// syntax, see [RFC2911], to have different structure depending on the
    /// tag value.
    /// 
    /// The first attribute in each attribute group has a non-zero name-
    /// length and specifies the name of the group.  All subsequent
    /// attributes in the same attribute group have a zero length name
    /// (name-length value is 0) which means that the name is the same as
    /// that of preceding attribute.
    /// </remarks>
    public void Write(IppHeader header)
    {
        //IPP section 3.1 define an attribute as name, syntax and value
        var count = header.Values.Count;
        if (count == 0 || (count == 1 && string.IsNullOrEmpty(header.Values[0])))
            return;
        var first = true;
        foreach (var value in header.Values.Where(value => !string.IsNullOrEmpty(value)))
        {
            Write((byte)header.Syntax);
            if (first)
            {
                Write((short)header.Name.Length);
                var nameBuffer = System.Text.Encoding.ASCII.GetBytes(header.Name);
                _stream.Write(nameBuffer, 0, nameBuffer.Length);
                first = false;
            }
            else
            {
                Write((short)0);
            }

            switch (header.Syntax)
            {
                case IppAttributeSyntax.Boolean:
                    Write((short)1);
                    Write(byte.Parse(value));
                    break;
                case IppAttributeSyntax.Integer:
                case IppAttributeSyntax.Enum:
                    Write((short)4);
                    Write(int.Parse(value));
                    break;
                case IppAttributeSyntax.RangeOfInteger:
                    Write((short)8);
                    var data = value.Split('-');
                    foreach (var d in data)
                        Write(int.Parse(d));
                    break;
                default:
                    var valueBytes = System.Text.Encoding.UTF8.GetBytes(value);
                    Write((short)valueBytes.Length);
                    _stream.Write(valueBytes, 0, valueBytes.Length);
                    break;
            }
        }
    }

    public byte[] ToData()
    {
        return _stream.ToArray();
    }
}
