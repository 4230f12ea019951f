/*
 * Reads and writes JSON files using source-generated type metadata; reads wait in 100 ms steps
 * until the file opens, and writes go to a ".tmp" sibling that then replaces the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace ZenmeBex.Service.Impl;

public sealed class FileSerializer : IFileSerializer
{
    public T? DeserializeFromFile<T>(string filePath, JsonTypeInfo<T> typeInfo)
    {
        // There is no timeout; the loop ends only when the probe opens the file.
        while (IsFileNotAvailable(filePath))
        {
            Thread.Sleep(100);
        }
        return JsonSerializer.Deserialize(File.ReadAllText(filePath), typeInfo);
    }

    private static bool IsFileNotAvailable(string fileName)
    {
        try
        {
            File.OpenRead(fileName).Dispose();
            return false;
        }
        catch (IOException e) when ((e.HResult & 0xFFFF) == 0x20)
        {
            return true;
        }
    }

    public void SerializeToFile<T>(string file, T value, JsonTypeInfo<T> typeInfo)
    {
        var tempFile = file + ".tmp";

        File.WriteAllText(tempFile, JsonSerializer.Serialize(value, typeInfo));

        // Overwrite is true, so an existing target is replaced.
        File.Move(tempFile, file, true);
    }
}
