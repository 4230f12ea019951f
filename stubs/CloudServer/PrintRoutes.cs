// Stand-in for the cloud print service: what a delivered print job meets there. The printers'
// destinations are "destinations" in data.json (read on each request): a printer listed there
// delivers to a drive through Microsoft Graph (GraphRoutes) with the token it names, the others to
// the cloud's node. What arrives is kept under delivered/ beside the program: the node's files
// whole under delivered/cloud-node/, the print responses in delivered/print-responses.json, the
// accounting entries in delivered/accounting.json. The document analyzer's licence key is never
// handed out.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;

internal static class PrintRoutes
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true,
    };

    private static readonly object Sync = new();

    private static string DataFile => Path.Join(AppContext.BaseDirectory, "data.json");

    public static string DeliveredFolder => Path.Join(AppContext.BaseDirectory, "delivered");

    public static void MapPrintRoutes(this WebApplication app)
    {
        var cloud = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            SignInRoutes.IsSignedIn(context.HttpContext.Request) ? await next(context) : Results.Unauthorized());

        // The access to a printer's personal destination; JSON null for a printer without one
        // (its jobs go to the cloud's node). The token names the printer's scope, as the app checks.
        cloud.MapGet("/api/printers/{id:int}/destination-token", (int id) =>
        {
            var data = Load();
            var printer = data.Printers.FirstOrDefault(p => p.Id == id);
            if (printer is null)
                return Results.NotFound();

            var destination = data.Destinations?.FirstOrDefault(d => d.PrinterId == id);
            if (destination is null)
                return Results.Content("null", "application/json");

            return Results.Json(new
            {
                DestinationType = (int)printer.Scope,
                destination.TokenType,
                destination.AccessToken,
                destination.Hostname,
                destination.Site,
                destination.UserId,
            });
        });

        // The cloud's node: takes the whole file of a job and keeps it under the directory given.
        cloud.MapPut("/api/cloud-node/files", async (HttpContext context, string? directory, string name) =>
        {
            var target = ResolveUnder(Path.Join(DeliveredFolder, "cloud-node"), Path.Join(directory ?? "", name));
            if (target is null)
                return Results.BadRequest("Invalid directory or file name.");

            context.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var file = File.Create(target))
                await context.Request.Body.CopyToAsync(file);

            var id = Guid.NewGuid().ToString("N");
            app.Logger.LogInformation("Cloud node: stored {File} ({Size} bytes) as {Id}", target, new FileInfo(target).Length, id);
            return Results.Json(new { id });
        });

        // The print response that follows a delivered job, kept with the page counts it carries.
        cloud.MapPost("/api/print-spooler/print-response", (JsonElement response) =>
        {
            Append("print-responses.json", response);
            app.Logger.LogInformation("Print response for spooler {SpoolerId}: {Response}",
                response.TryGetProperty("spoolerId", out var spoolerId) ? spoolerId.ToString() : "?", response.GetRawText());
            return Results.NoContent();
        });

        cloud.MapPost("/mobile/Accounting", (JsonElement entry) =>
        {
            Append("accounting.json", entry);
            return Results.NoContent();
        });

        // The document analyzer's licence: no key exists, so the cloud always refuses it.
        cloud.MapGet("/mobile/GdPictureAuth", () =>
            Results.Text("No licence key is available for the document analyzer.", statusCode: StatusCodes.Status403Forbidden));
    }

    /// <summary>The full path of <paramref name="relative"/> under <paramref name="root"/>; null when it leaves it.</summary>
    public static string? ResolveUnder(string root, string relative)
    {
        var rootPath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Join(rootPath, relative.Replace('\\', '/').TrimStart('/')));
        return path.StartsWith(rootPath, StringComparison.Ordinal) && !Path.EndsInDirectorySeparator(path) ? path : null;
    }

    private static void Append(string fileName, JsonElement entry)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(DeliveredFolder);
            var file = Path.Join(DeliveredFolder, fileName);
            var entries = File.Exists(file) ? JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(file))! : [];
            entries.Add(entry);
            File.WriteAllText(file, JsonSerializer.Serialize(entries, Json));
        }
    }

    private static DeliveryData Load()
    {
        lock (Sync)
            return JsonSerializer.Deserialize<DeliveryData>(File.ReadAllText(DataFile), Json)!;
    }
}

/// <summary>The access to a printer's drive: Graph's token, and the site or user whose drive it is (else the token's own).</summary>
internal sealed record DestinationData(int PrinterId, string TokenType, string AccessToken, string? Hostname, string? Site, string? UserId);

internal sealed record DeliveryPrinterData(int Id, PrinterScope Scope);

internal sealed record DeliveryData(List<DeliveryPrinterData> Printers, List<DestinationData>? Destinations);
