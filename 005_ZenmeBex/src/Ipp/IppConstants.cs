/*
 * Holds the order in which IppData.ToData emits attribute groups; headers in any group not listed
 * are left out of serialized messages.
 */
using System.Collections.Generic;

namespace ZenmeBex.Ipp;

internal class IppConstants
{
    public static readonly IList<IppAttributeGroup> AttributeGroups = new List<IppAttributeGroup>
    {
        //this order seems matter
        IppAttributeGroup.Operation,
        IppAttributeGroup.Job,
        IppAttributeGroup.Printer,
        IppAttributeGroup.Document
    };

    public const int AttributeGroupCount = 16;
}
