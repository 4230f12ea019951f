// Stand-in for CommunityToolkit.Maui.Core.Primitives.Folder: a folder the picker returns.
namespace CommunityToolkit.Maui.Core.Primitives;

public record Folder(string Path);
