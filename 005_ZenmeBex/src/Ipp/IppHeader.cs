/*
 * One IPP attribute: its group, value syntax, name, and one or more string values, which IppWriter
 * encodes according to the syntax and IppData merges under a shared name.
 */
using System.Collections.Generic;

namespace ZenmeBex.Ipp;

internal class IppHeader
{
    public IppAttributeGroup Group { get; set; }

    public IppAttributeSyntax Syntax { get; set; }

    public string Name { get; set; }

    public IList<string> Values { get; set; }

    public IppHeader(IppAttributeGroup group, IppAttributeSyntax syntax, string name, string value)
    {
        Group = group;
        Syntax = syntax;
        Name = name;
        Values = new List<string> { value };
    }

    public IppHeader(IppAttributeGroup group, IppAttributeSyntax syntax, string name, IList<string> values)
    {
        Group = group;
        Syntax = syntax;
        Name = name;
        // The list is used as given, so the caller and this header share the same list instance.
        Values = values;
    }

    public override string ToString()
    {
        return $"{Name}:\t\t{string.Join(", ", Values)}";
    }
}
