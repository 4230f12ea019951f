/*
 * Round-trips a list of IPP job attributes through JobAttributesSerializer and checks that
 * integer, keyword, multi-valued enum and nested collection values read back correctly through the
 * typed getters.
 */
using ZenmeBex.Ipp;
using ZenmeBex.Print.Ipp.Protocol;

namespace ZenmeBex.Tests;

public class IppCodecTests
{
    [Fact]
    public async Task JobAttributesKeepTheirTypesAndCollectionsThroughSerialization()
    {
        List<IppHeader> attributes =
        [
            new("copies", IppTag.Integer, 2),
            new("sides", IppTag.Keyword, "two-sided-long-edge"),
            new("finishings", IppTag.Enum, 4, 5),
            new("media-col", IppTag.BegCollection, new List<IppHeader>
            {
                new("media-source", IppTag.Keyword, "tray-1"),
                new("media-size", IppTag.BegCollection, new List<IppHeader> { new("x-dimension", IppTag.Integer, 21000) }),
            }),
        ];

        var restored = await JobAttributesSerializer.DeserializeJobAttributesAsync(
            await JobAttributesSerializer.SerializeJobAttributesAsync(attributes));

        Assert.Equal(2, restored.GetValue("copies"));
        Assert.Equal("two-sided-long-edge", restored.GetKeyword("sides"));
        Assert.Equal([4, 5], restored.GetEnums("finishings"));
        var media = restored.GetCollection("media-col")!;
        Assert.Equal("tray-1", media.GetKeyword("media-source"));
        Assert.Equal(21000, media.GetCollection("media-size")!.GetValue("x-dimension"));
    }
}
