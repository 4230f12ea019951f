// Stand-in for the cloud print service: the scan workflows and their scanned jobs, which the app
// downloads. The state is scans.json beside the program (read on each request, so a scan added
// there arrives at the app's next run; a deleted job is written out of it), the jobs' files are
// under scans/. A workflow may have a password: the request carries it in X-Workflow-Password.
using System.Text.Json;

internal static class ScanRoutes
{
    private const string PasswordHeader = "X-Workflow-Password";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object Sync = new();
    private static string DataFile => Path.Join(AppContext.BaseDirectory, "scans.json");

    public static void MapScanRoutes(this WebApplication app)
    {
        var scans = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            SignInRoutes.IsSignedIn(context.HttpContext.Request) ? await next(context) : Results.Unauthorized());

        // The workflows without a password and those the password opens; a password that opens
        // none is refused (403), not answered as a sign-in failure (401).
        scans.MapGet("/scan-workflows", (HttpRequest request) =>
        {
            var data = Load();
            var open = OpenWorkflows(data, request);
            return open is null
                ? Results.Problem("Wrong workflow password.", statusCode: StatusCodes.Status403Forbidden)
                : Results.Json(open.Select(w => new { w.Id, w.Name }));
        });

        // The scanned jobs of one workflow, or of every workflow open to the request.
        scans.MapGet("/scan-jobs", (HttpRequest request, int? workflowId) =>
        {
            var data = Load();
            var open = OpenWorkflows(data, request);
            if (workflowId is { } id)
            {
                var workflow = data.Workflows.FirstOrDefault(w => w.Id == id);
                if (workflow is null)
                    return Results.NotFound();
                if (!IsOpen(workflow, request))
                    return Results.Problem("Wrong workflow password.", statusCode: StatusCodes.Status403Forbidden);
                open = [workflow];
            }
            else if (open is null)
            {
                return Results.Problem("Wrong workflow password.", statusCode: StatusCodes.Status403Forbidden);
            }

            var ids = open.Select(w => w.Id).ToHashSet();
            return Results.Json(data.Jobs.Where(j => ids.Contains(j.WorkflowId))
                .Select(j => new { j.Id, j.FileName, j.Metadata }));
        });

        scans.MapGet("/scan-jobs/{id:int}/file", (HttpRequest request, int id) =>
        {
            var data = Load();
            if (Find(data, request, id, out var job) is { } refused)
                return refused;
            var file = Path.Combine(AppContext.BaseDirectory, job!.File);
            return File.Exists(file) ? Results.File(file, "application/octet-stream", job.FileName) : Results.NotFound();
        });

        scans.MapDelete("/scan-jobs/{id:int}", (HttpRequest request, int id) =>
        {
            lock (Sync)
            {
                var data = Load();
                if (Find(data, request, id, out var job) is { } refused)
                    return refused;
                data.Jobs.Remove(job!);
                File.WriteAllText(DataFile, JsonSerializer.Serialize(data, Json));
                app.Logger.LogInformation("Scan job {JobId} ({FileName}) deleted", id, job!.FileName);
                return Results.NoContent();
            }
        });
    }

    private static ScanData Load()
    {
        lock (Sync)
            return JsonSerializer.Deserialize<ScanData>(File.ReadAllText(DataFile), Json)!;
    }

    private static bool IsOpen(ScanWorkflowData workflow, HttpRequest request)
        => string.IsNullOrEmpty(workflow.Password) || workflow.Password == request.Headers[PasswordHeader].ToString();

    /// <summary>Null when the request carries a password that opens no workflow.</summary>
    private static List<ScanWorkflowData>? OpenWorkflows(ScanData data, HttpRequest request)
    {
        var password = request.Headers[PasswordHeader].ToString();
        if (password.Length > 0 && !data.Workflows.Any(w => w.Password == password))
            return null;
        return data.Workflows.Where(w => IsOpen(w, request)).ToList();
    }

    /// <summary>The refusal for a job that is not there or whose workflow is not open; null when found.</summary>
    private static IResult? Find(ScanData data, HttpRequest request, int id, out ScanJobData? job)
    {
        var found = job = data.Jobs.FirstOrDefault(j => j.Id == id);
        if (found is null)
            return Results.NotFound();
        var workflow = data.Workflows.FirstOrDefault(w => w.Id == found.WorkflowId);
        if (workflow is null)
            return Results.NotFound();
        return IsOpen(workflow, request) ? null : Results.Problem("Wrong workflow password.", statusCode: StatusCodes.Status403Forbidden);
    }
}

internal sealed record ScanWorkflowData(int Id, string Name, string? Password);

internal sealed record ScanJobData(int Id, int WorkflowId, string FileName, string File, Dictionary<string, string>? Metadata);

internal sealed record ScanData(List<ScanWorkflowData> Workflows, List<ScanJobData> Jobs);
