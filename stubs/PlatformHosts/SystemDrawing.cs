// Stand-in for System.Drawing.Icon(string) (System.Drawing.Common throws on Linux; the app compiles against this
// one): reads the .ico file and checks its header, as loading an icon does.
namespace System.Drawing;

public sealed class Icon
{
    public Icon(string fileName)
    {
        var bytes = File.ReadAllBytes(fileName);
        // ICONDIR: reserved 0, type 1 (icon), at least one image, then 16 bytes per image entry.
        if (bytes.Length < 6 || BitConverter.ToUInt16(bytes, 0) != 0 || BitConverter.ToUInt16(bytes, 2) != 1)
        {
            throw new ArgumentException($"'{fileName}' is not an icon file.", nameof(fileName));
        }
        var count = BitConverter.ToUInt16(bytes, 4);
        if (count == 0 || bytes.Length < 6 + 16 * count)
        {
            throw new ArgumentException($"'{fileName}' holds no icon image.", nameof(fileName));
        }
    }
}
