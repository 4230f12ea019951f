/*
 * Holds one IPP message in memory and encodes it to the binary wire form. Attributes are kept as
 * named headers, each with a group, a value syntax and a list of values, and adding a name that
 * already exists appends values to that header. Request() writes the operation id and Response()
 * writes the status code into the same field. Both then write the request id, the attributes
 * grouped by tag and a closing end-of-attributes tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZenmeBex.Ipp;

internal class IppData
{
    /// <summary>
    /// Written as the first two bytes of every encoded message; 0x0101 is IPP version 1.1.
    /// </summary>
    public short Version => 0x0101;

    public short OperationId { get; set; }
    public short StatusCode { get; set; }
    //documentation says it is signed
    public int RequestId { get; set; }

    /// <summary>
    /// Insertion order is kept within a group. ToData only reorders the headers by group.
    /// </summary>
    public IList<IppHeader> Headers { get; set; }

    public IppData()
    {
        Headers = new List<IppHeader>();
        StatusCode = 0;
    }

    /// <summary>
    /// Headers are matched by name only. If the name exists, the value is appended and the group
    /// and type given here are ignored, so the first call for a name fixes its group and syntax.
    /// </summary>
    public void AddAttribute(IppAttributeGroup group, IppAttributeSyntax type, string key, string value)
    {
        var header = Headers.FirstOrDefault(e => e.Name == key);
        if (header != null)
        {
            header.Values.Add(value);
            return;
        }

        Headers.Add(new IppHeader(group, type, key, value));
    }

    /// <summary>
    /// Same key to set multiple values
    /// </summary>
    public void AddAttribute(IppAttributeGroup group, IppAttributeSyntax type, string key, params string[] values)
    {
        var header = Headers.FirstOrDefault(e => e.Name == key);
        if (header != null)
        {
            foreach (var value in values)
            {
                header.Values.Add(value);
            }

            return;
        }

        Headers.Add(new IppHeader(group, type, key, values));
    }

    /// <summary>
    /// Returns the header's own list when the name exists, so changes to the result change the
    /// message. A missing name gives a new empty list.
    /// </summary>
    public IList<string> GetAttributes(string key)
    {
        var header = Headers.FirstOrDefault(e => e.Name == key);
        return header is null ? new List<string>() : header.Values;
    }

    /// <summary>
    /// A missing name gives an empty string. Otherwise only the first value is returned.
    /// </summary>
    public string GetAttribute(string key)
    {
        var header = Headers.FirstOrDefault(e => e.Name == key);
        return header is null ? string.Empty : header.Values[0];
    }

    /// <summary>
    /// Parse stores a Boolean value as the decimal text of its byte, so a byte of 1 becomes "1" and
    /// matches the default trueValue.
    /// </summary>
    public bool GetBoolAttribute(string key, string trueValue = "1")
    {
        var attr = GetAttribute(key);
        return attr == trueValue;
    }

    public byte[] Response()
    {
        return ToData(StatusCode);
    }

    public byte[] Request()
    {
        return ToData(OperationId);
    }

    /// <summary>
    /// Layout is version (2 bytes), the given code (2 bytes) and RequestId (4 bytes), followed by
    /// the attributes. For example, two Operation headers and one Job header encode as the
    /// Operation tag, its two attributes, the Job tag, its one attribute and then the end tag.
    /// </summary>
    private byte[] ToData(short codeOperationValue)
    {
        using var stream = new System.IO.MemoryStream();
        var writer = new IppWriter(stream);
        writer.Write(Version);
        writer.Write(codeOperationValue);
        writer.Write(RequestId);

        // Groups are emitted in the order of IppConstants.AttributeGroups, not in the order
        // headers were added. A group with no headers gets no tag at all.
        foreach (var group in IppConstants.AttributeGroups)
        {
            var headers = Headers.Where(e => e.Group == group).ToList();
            if (!headers.Any())
                continue;
            writer.Write((byte)group);
            foreach (var attribute in headers)
            {
                writer.Write(attribute);
            }
        }

        writer.Write((byte)IppAttributeGroup.EndOfAttributes);
        return stream.ToArray();
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(@"Operation: ").Append(OperationId).AppendLine();
        sb.Append(@"Request: ").Append(RequestId).AppendLine();
        sb.AppendLine("Data:");
        foreach (var header in Headers)
        {
            sb.AppendLine(header.ToString());
        }

        return sb.ToString();
    }
}
