/*
 * Reads and writes the binary IPP message encoding: a fixed header, then attribute groups each
 * opened by a delimiter tag, then an end tag. Read turns each attribute into an IppHeader whose
 * values are typed by their value tag, rebuilding extra values and collections. ToBytes writes
 * them back by each value's runtime type, so values read here round-trip. Read stops right after
 * the end-of-attributes tag, leaving the stream at the start of the document data, which IppServer
 * then copies into the job file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZenmeBex.Ipp;

namespace ZenmeBex.Print.Ipp.Protocol;

/// <summary>One attribute group of an IPP message: its delimiter tag and its attributes.</summary>
public sealed class IppGroup
{
    public byte Tag { get; set; }
    public List<IppHeader> Attributes { get; set; } = new();

    public IppGroup()
    {
    }

    public IppGroup(byte tag, List<IppHeader> attributes)
    {
        Tag = tag;
        Attributes = attributes;
    }
}

/// <summary>
/// An IPP request or response (RFC 8010): version, operation or status code, request id and the
/// attribute groups, with typed values. The document data of a request follows the message in the
/// stream and is not read.
/// </summary>
public sealed class IppMessage
{
    public const byte OperationGroup = 0x01;
    public const byte JobGroup = 0x02;
    public const byte EndOfAttributes = 0x03;
    public const byte PrinterGroup = 0x04;
    public const byte UnsupportedGroup = 0x05;

    public short Version { get; set; } = 0x0200;

    /// <summary>The operation id of a request or the status code of a response.</summary>
    public short Code { get; set; }

    public int RequestId { get; set; }

    public List<IppGroup> Groups { get; set; } = new();

    /// <summary>
    /// Returns the first group with this tag, so a message with several job groups, as in a
    /// Get-Jobs response, yields only the first.
    /// </summary>
    public IppGroup? FindGroup(byte tag) => Groups.Find(g => g.Tag == tag);

    public List<IppHeader> Attributes(byte tag) => FindGroup(tag)?.Attributes ?? new List<IppHeader>();

    public static IppMessage Read(Stream stream)
    {
        var reader = new IppReader(stream);
        var message = new IppMessage
        {
            Version = reader.ReadInt16(),
            Code = reader.ReadInt16(),
            RequestId = reader.ReadInt32(),
        };

        IppGroup? group = null;
        IppHeader? last = null;
        while (true)
        {
            var tag = reader.ReadByte();
            if (tag == EndOfAttributes)
                return message;
            // Tags below IppConstants.AttributeGroupCount are delimiter tags: each opens a new
            // group, even one repeating an earlier tag, and clears the previous attribute.
            if (tag < IppConstants.AttributeGroupCount)
            {
                group = new IppGroup(tag, new List<IppHeader>());
                message.Groups.Add(group);
                last = null;
                continue;
            }

            if (group is null)
                throw new InvalidDataException("IPP attribute outside of a group");

            var name = ReadString(reader, Encoding.ASCII);
            var value = ReadValue(reader, tag);
            // An empty name marks an additional value of the previous attribute, e.g. a second
            // "document-format-supported" value, so it joins that attribute's Values instead of
            // starting a new one.
            if (name.Length == 0 && last is not null)
            {
                last.Values.Add(value);
            }
            else
            {
                last = new IppHeader(name, tag, value);
                group.Attributes.Add(last);
            }
        }
    }

    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        var writer = new IppWriter(stream);
        writer.Write(Version);
        writer.Write(Code);
        writer.Write(RequestId);
        foreach (var group in Groups)
        {
            writer.Write(group.Tag);
            foreach (var attribute in group.Attributes)
                WriteAttribute(writer, attribute.Name, attribute);
        }

        writer.Write(EndOfAttributes);
        return writer.ToData();
    }

    private static string ReadString(IppReader reader, Encoding encoding)
    {
        var length = reader.ReadInt16();
        var buffer = new byte[length];
        reader.Read(buffer, 0, length);
        return encoding.GetString(buffer);
    }

    private static object ReadValue(IppReader reader, byte tag)
    {
        // The collection's own value is read past, and its members follow as separate entries up
        // to the end tag.
        if (tag == IppTag.BegCollection)
        {
            Skip(reader);
            return ReadCollection(reader);
        }

        var length = reader.ReadInt16();
        switch (tag)
        {
            // A typed read happens only when the length matches the fixed size; e.g. an integer
            // with length 2 falls through and is returned as raw bytes.
            case IppTag.Integer or IppTag.Enum when length == 4:
                return reader.ReadInt32();
            case IppTag.Boolean when length == 1:
                return reader.ReadByte() != 0;
            case IppTag.RangeOfInteger when length == 8:
                return new IppRange(reader.ReadInt32(), reader.ReadInt32());
            case IppTag.Resolution when length == 9:
                return new IppResolution(reader.ReadInt32(), reader.ReadInt32(), reader.ReadByte());
        }

        var buffer = new byte[length];
        reader.Read(buffer, 0, length);
        // Tags 0x40 to 0x5f are the character-string value tags of RFC 8010 (text, name, keyword,
        // uri and the like) and become strings; every other value stays a byte array.
        return tag >= 0x40 && tag <= 0x5f ? Encoding.UTF8.GetString(buffer) : buffer;
    }

    private static void Skip(IppReader reader)
    {
        var length = reader.ReadInt16();
        reader.Read(new byte[length], 0, length);
    }

    private static List<IppHeader> ReadCollection(IppReader reader)
    {
        var members = new List<IppHeader>();
        IppHeader? last = null;
        while (true)
        {
            var tag = reader.ReadByte();
            // Inside a collection each entry's name field is read and dropped; the member name
            // travels as the value of a memberAttrName entry.
            ReadString(reader, Encoding.ASCII);
            if (tag == IppTag.EndCollection)
            {
                Skip(reader);
                return members;
            }

            if (tag == IppTag.MemberAttrName)
            {
                var name = ReadString(reader, Encoding.UTF8);
                var valueTag = reader.ReadByte();
                ReadString(reader, Encoding.ASCII);
                // The member's value tag and its empty name follow the name; a nested collection
                // recurses through ReadValue.
                last = new IppHeader(name, valueTag, ReadValue(reader, valueTag));
                members.Add(last);
            }
            else if (last is not null)
            {
                last.Values.Add(ReadValue(reader, tag));
            }
            else
            {
                throw new InvalidDataException("IPP collection value without a member name");
            }
        }
    }

    private static void WriteAttribute(IppWriter writer, string name, IppHeader attribute)
    {
        var first = true;
        // An attribute with no values is written once with an empty byte value, so its name still
        // appears in the output.
        foreach (var value in attribute.Values.Count > 0 ? attribute.Values : new List<object> { Array.Empty<byte>() })
        {
            writer.Write(attribute.Tag);
            // Only the first value carries the name; the rest get a zero-length name, which Read
            // appends as additional values.
            WriteString(writer, first ? name : string.Empty, Encoding.ASCII);
            WriteValue(writer, attribute.Tag, value);
            first = false;
        }
    }

    private static void WriteValue(IppWriter writer, byte tag, object value)
    {
        switch (value)
        {
            case int number:
                writer.Write((short)4);
                writer.Write(number);
                break;
            case bool flag:
                writer.Write((short)1);
                writer.Write((byte)(flag ? 1 : 0));
                break;
            case IppRange range:
                writer.Write((short)8);
                writer.Write(range.Lower);
                writer.Write(range.Upper);
                break;
            case IppResolution resolution:
                writer.Write((short)9);
                writer.Write(resolution.CrossFeed);
                writer.Write(resolution.Feed);
                writer.Write(resolution.Units);
                break;
            // A collection writes an empty begCollection value, then for each member a
            // memberAttrName entry with the name followed by the member's own tag and values, and
            // finally an endCollection entry with empty name and value, the layout ReadCollection
            // expects.
            case IList<IppHeader> members:
                writer.Write((short)0);
                foreach (var member in members)
                {
                    writer.Write(IppTag.MemberAttrName);
                    writer.Write((short)0);
                    WriteString(writer, member.Name, Encoding.UTF8);
                    WriteAttribute(writer, string.Empty, member);
                }

                writer.Write(IppTag.EndCollection);
                writer.Write((short)0);
                writer.Write((short)0);
                break;
            case byte[] bytes:
                writer.Write((short)bytes.Length);
                foreach (var b in bytes)
                    writer.Write(b);
                break;
            default:
                // Any other value, such as a string, is written as its invariant-culture text in
                // UTF-8 with a two-byte length; e.g. "utf-8" becomes length 5, then its five
                // bytes.
                WriteString(writer, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, Encoding.UTF8);
                break;
        }
    }

    private static void WriteString(IppWriter writer, string value, Encoding encoding)
    {
        writer.Write((short)encoding.GetByteCount(value));
        writer.Write(value, encoding);
    }
}
