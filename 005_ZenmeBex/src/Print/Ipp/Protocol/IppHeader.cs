using System.Collections.Generic;

namespace ZenmeBex.Print.Ipp.Protocol;

/// <summary>
/// One IPP attribute with typed values: int (integer, enum), bool (boolean), string (text, name,
/// keyword, uri, ...), <see cref="IppRange"/> (rangeOfInteger), <see cref="IppResolution"/>
/// (resolution), a list of member attributes (collection), and byte[] for the other syntaxes.
/// </summary>
public sealed class IppHeader
{
    public string Name { get; set; }

    /// <summary>The value tag of the attribute's syntax (RFC 8010 3.5.2).</summary>
    public byte Tag { get; set; }

    public List<object> Values { get; set; }

    public IppHeader()
    {
        Name = string.Empty;
        Values = new List<object>();
    }

    public IppHeader(string name, byte tag, params object[] values)
    {
        Name = name;
        Tag = tag;
        Values = new List<object>(values);
    }

    public override string ToString() => $"{Name}: {string.Join(", ", Values)}";
}

public readonly record struct IppRange(int Lower, int Upper);

public readonly record struct IppResolution(int CrossFeed, int Feed, byte Units);

/// <summary>Value tags of RFC 8010 that the library uses by name.</summary>
public static class IppTag
{
    public const byte Unsupported = 0x10;
    public const byte NoValue = 0x13;
    public const byte Integer = 0x21;
    public const byte Boolean = 0x22;
    public const byte Enum = 0x23;
    public const byte OctetString = 0x30;
    public const byte DateTime = 0x31;
    public const byte Resolution = 0x32;
    public const byte RangeOfInteger = 0x33;
    public const byte BegCollection = 0x34;
    public const byte EndCollection = 0x37;
    public const byte Text = 0x41;
    public const byte Name = 0x42;
    public const byte Keyword = 0x44;
    public const byte Uri = 0x45;
    public const byte UriScheme = 0x46;
    public const byte Charset = 0x47;
    public const byte NaturalLanguage = 0x48;
    public const byte MimeMediaType = 0x49;
    public const byte MemberAttrName = 0x4a;
}

public static class IppHeaderExtensions
{
    public static IppHeader? Find(this IEnumerable<IppHeader> attributes, string name)
    {
        foreach (var attribute in attributes)
        {
            if (attribute.Name == name)
                return attribute;
        }

        return null;
    }

    /// <summary>The first value of the attribute, or null when it is absent.</summary>
    public static object? GetValue(this IEnumerable<IppHeader> attributes, string name)
        => attributes.Find(name) is { Values.Count: > 0 } header ? header.Values[0] : null;

    public static string? GetKeyword(this IEnumerable<IppHeader> attributes, string name)
        => attributes.GetValue(name) as string;

    public static IReadOnlyCollection<int> GetEnums(this IEnumerable<IppHeader> attributes, string name)
    {
        var result = new List<int>();
        if (attributes.Find(name) is { } header)
        {
            foreach (var value in header.Values)
            {
                if (value is int number)
                    result.Add(number);
            }
        }

        return result;
    }

    public static IList<IppHeader>? GetCollection(this IEnumerable<IppHeader> attributes, string name)
        => attributes.GetValue(name) as IList<IppHeader>;
}

public static class PrintColorMode
{
    /// <summary>True for the print-color-mode keywords that print without colour.</summary>
    public static bool IsMonochrome(string colorMode) => colorMode is "monochrome" or "auto-monochrome"
        or "process-monochrome" or "bi-level" or "process-bi-level";
}
