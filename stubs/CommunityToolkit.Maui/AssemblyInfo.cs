// Stand-in for the toolkit's XAML namespace: xmlns:toolkit="http://schemas.microsoft.com/dotnet/2022/maui/toolkit"
// resolves toolkit:Popup. The namespaces CommunityToolkit.Maui.Extensions and CommunityToolkit.Maui.Core.Extensions
// are imported by the app and nothing of them is called: each holds only an internal marker so the import resolves.

[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: Microsoft.Maui.Controls.XmlnsPrefix("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "toolkit")]

namespace CommunityToolkit.Maui.Extensions
{
    internal static class NamespaceMarker;
}

namespace CommunityToolkit.Maui.Core.Extensions
{
    internal static class NamespaceMarker;
}
