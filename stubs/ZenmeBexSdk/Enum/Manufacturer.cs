// Stand-in for the maker's SDK: the maker of a print spooler's device.
namespace ZenmeBex.Sdk.Enum;

public enum Manufacturer
{
    Generic,
}
