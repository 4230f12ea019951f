// Stand-in for the cloud print service, on 127.0.0.1 (start it with --urls). Its data is in
// data.json beside it: the printer drivers, whose packages it zips on request.
using System.IO.Compression;
using System.Text.Json;

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseKestrelHttpsConfiguration();
var app = builder.Build();
var data = JsonSerializer.Deserialize<CloudData>(File.ReadAllText(Path.Join(AppContext.BaseDirectory, "data.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

// The driver package (a zip of the driver's files), at the driver's download URL.
app.MapGet("/api/drivers/{id:guid}/package", (Guid id) =>
{
    var driver = data.Drivers.FirstOrDefault(d => d.Id == id);
    if (driver is null)
        return Results.NotFound();

    var zip = new MemoryStream();
    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
    {
        foreach (var (name, content) in driver.Files)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
    }

    return Results.File(zip.ToArray(), "application/zip", $"{driver.Name}.zip");
});

app.MapAppRoutes();
app.MapPrinterRoutes();
app.MapScanRoutes();
app.MapPrintRoutes();
app.MapGraphRoutes();
app.MapSignInRoutes();

app.Run();

internal sealed record CloudDriver(Guid Id, string Name, string DisplayName, string InfFileName, Dictionary<string, string> Files);

internal sealed record CloudData(List<CloudDriver> Drivers);
