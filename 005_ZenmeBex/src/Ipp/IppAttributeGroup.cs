/*
 * IPP delimiter tag values 0x00 to 0x0f: each names an attribute group or marks the end of
 * attributes (0x03), including unassigned and reserved codes.
 */
namespace ZenmeBex.Ipp;

enum IppAttributeGroup
{
    Unassigned0 = 0x00,
    Operation = 0x01,
    Job = 0x02,
    EndOfAttributes = 0x03,
    Printer = 0x04,
    Unsupported = 0x05,
    Subscription = 0x06,
    EventNotification = 0x07,
    Reserved = 0x08,
    Document = 0x09,
    Unassigned1 = 0x0a,
    Unassigned2 = 0x0b,
    Unassigned3 = 0x0c,
    Unassigned4 = 0x0d,
    Unassigned5 = 0x0e,
    Unassigned6 = 0x0f,
}
