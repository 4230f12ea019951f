// Stand-in for the cloud print service: the newest client version, from "clientVersion" in data.json.
using System.Text.Json;

internal static class AppRoutes
{
    public static void MapAppRoutes(this WebApplication app)
    {
        app.MapGet("/api/client/version", () =>
        {
            using var data = JsonDocument.Parse(File.ReadAllText(Path.Join(AppContext.BaseDirectory, "data.json")));
            return Results.Json(new { version = data.RootElement.GetProperty("clientVersion").GetString() });
        });
    }
}
