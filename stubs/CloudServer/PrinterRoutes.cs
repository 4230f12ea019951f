// Stand-in for the cloud print service: the printer list of a workstation, the printers' IPP data
// files and the drivers' settings files. The state is data.json beside the program, read on each
// request ("printers", "ippDataFiles", "driverSettings", with the drivers of "drivers"), so a printer
// removed there is gone from the next list. A printer with "workstations" goes only to those.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class PrinterRoutes
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static string DataFile => Path.Join(AppContext.BaseDirectory, "data.json");

    /// <summary>The checksum of the list each workstation and user got last, to answer "nothing to sync".</summary>
    private static readonly Dictionary<string, string> Delivered = new();

    public static void MapPrinterRoutes(this WebApplication app)
    {
        app.MapGet("/api/printers", (HttpRequest request, string workstation, string user, bool checkScheduled) =>
        {
            var data = Load();
            if (!SignInRoutes.IsSignedIn(request))
                return Results.Unauthorized();

            var baseUrl = $"{request.Scheme}://{request.Host}";
            var spoolers = data.Printers
                .Where(p => p.Workstations is null || p.Workstations.Contains(workstation, StringComparer.OrdinalIgnoreCase))
                .Select(p => (p.Kind, Spooler: ToSpooler(p, data, baseUrl)))
                .ToList();
            var list = new PrintersListData(false,
                [.. spoolers.Where(s => s.Kind == PrinterKind.VirtualSpooler).Select(s => s.Spooler)],
                [.. spoolers.Where(s => s.Kind == PrinterKind.NetworkDevice).Select(s => s.Spooler)]);

            var checksum = Checksum(JsonSerializer.SerializeToUtf8Bytes(list));
            var key = $"{workstation}\n{user}";
            lock (Delivered)
            {
                if (checkScheduled && Delivered.TryGetValue(key, out var last) && last == checksum)
                    return Results.Json(new PrintersListData(true, [], []));
                Delivered[key] = checksum;
            }

            app.Logger.LogInformation("Printer list for {Workstation} ({User}): {Count} printers", workstation, user, spoolers.Count);
            return Results.Json(list);
        });

        app.MapGet("/mobile/IppDataFile/{id:int}/Download", (HttpRequest request, int id) =>
        {
            var data = Load();
            if (!SignInRoutes.IsSignedIn(request))
                return Results.Unauthorized();

            var file = data.IppDataFiles.FirstOrDefault(f => f.Id == id);
            return file is null
                ? Results.NotFound()
                : Results.File(Encoding.UTF8.GetBytes(file.Content), "application/octet-stream", file.Name, enableRangeProcessing: true);
        });

        // The driver's settings (its PPD), at the driver's settings URL; the printer manager
        // downloads it without a token, as it does the driver package.
        app.MapGet("/api/drivers/{id:guid}/settings", (Guid id) =>
        {
            var settings = Load().DriverSettings.FirstOrDefault(s => s.DriverId == id);
            return settings is null
                ? Results.NotFound()
                : Results.File(Encoding.UTF8.GetBytes(settings.Content), "application/octet-stream", settings.FileName);
        });
    }

    private static PrintData Load() => JsonSerializer.Deserialize<PrintData>(File.ReadAllText(DataFile), Json)!;

    private static object ToSpooler(PrinterData printer, PrintData data, string baseUrl)
    {
        object? driver = printer.Driver;
        if (printer.DriverId is { } driverId && data.Drivers.FirstOrDefault(d => d.Id == driverId) is { } cloudDriver)
        {
            var settings = data.DriverSettings.FirstOrDefault(s => s.DriverId == driverId);
            driver = new
            {
                cloudDriver.Id,
                cloudDriver.Name,
                cloudDriver.DisplayName,
                cloudDriver.InfFileName,
                DownloadUrl = $"{baseUrl}/api/drivers/{driverId}/package",
                SettingsUrl = settings is null ? null : $"{baseUrl}/api/drivers/{driverId}/settings",
                settings?.SettingsId,
                SettingsFileName = settings?.FileName,
            };
        }

        var ippDataFile = printer.IppDataFileId is { } fileId ? data.IppDataFiles.FirstOrDefault(f => f.Id == fileId) : null;
        return new
        {
            printer.Id,
            printer.Name,
            Scope = (int)printer.Scope,
            Manufacturer = 0,
            printer.Address,
            printer.Directory,
            printer.SetAsDefault,
            printer.IsDriverless,
            Driver = driver,
            printer.AddOnWorkstation,
            IppDataFile = ippDataFile is null
                ? null
                : new { ippDataFile.Id, ippDataFile.Name, Checksum = Checksum(Encoding.UTF8.GetBytes(ippDataFile.Content)) },
        };
    }

    private static string Checksum(byte[] content) => Convert.ToHexStringLower(SHA256.HashData(content));
}

/// <summary>The SDK's values of a printer's scope.</summary>
internal enum PrinterScope
{
    Public,
    Remote,
    VirtualPrinter,
}

internal enum PrinterKind
{
    VirtualSpooler,
    NetworkDevice,
}

/// <summary>A cloud printer; its driver is a cloud driver ("driverId") or one the workstation has ("driver").</summary>
internal sealed record PrinterData(int Id, string Name, PrinterKind Kind, PrinterScope Scope, string? Address,
    string? Directory, bool SetAsDefault, bool IsDriverless, bool AddOnWorkstation, Guid? DriverId,
    JsonElement? Driver, int? IppDataFileId, List<string>? Workstations);

internal sealed record IppDataFileData(int Id, string Name, string Content);

internal sealed record DriverSettingsData(Guid DriverId, string SettingsId, string FileName, string Content);

internal sealed record PrintDriverData(Guid Id, string Name, string DisplayName, string? InfFileName);

internal sealed record PrintData(List<PrintDriverData> Drivers, List<PrinterData> Printers, List<IppDataFileData> IppDataFiles,
    List<DriverSettingsData> DriverSettings);

internal sealed record PrintersListData(bool ShouldSkipSync, List<object> VirtualSpoolers, List<object> NetworkDevices);
