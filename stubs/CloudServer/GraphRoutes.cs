// Stand-in for Microsoft Graph, the drives that print jobs are delivered to, answered at Graph's
// own host name (graph.microsoft.com, which the README's setup points at this machine): the site
// lookup, the upload session and its chunks. Its accounts and sites are "graph" in data.json
// (read on each request); a token that no account holds is refused. A finished upload is kept
// whole under delivered/graph/ beside the program, in the folder of its drive (users/{id} or
// sites/{id}).
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static partial class GraphRoutes
{
    private const string GraphHost = "graph.microsoft.com";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly ConcurrentDictionary<string, UploadSession> Sessions = new();

    private static string DataFile => Path.Join(AppContext.BaseDirectory, "data.json");

    [GeneratedRegex(@"^/v1\.0/(?<drive>me|users/[^/]+|sites/[^/]+)/drive/root:(?<path>/.+):/createUploadSession$")]
    private static partial Regex UploadSessionPath();

    public static void MapGraphRoutes(this WebApplication app)
    {
        var graph = app.MapGroup("").RequireHost(GraphHost);

        // A site by its host name and path ("{hostname}:/sites/team").
        graph.MapGet("/v1.0/sites/{**site}", (HttpRequest request, string site) =>
        {
            var data = Load();
            if (Account(request, data) is null)
                return Refused();

            var found = data.Sites.FirstOrDefault(s => $"{s.Hostname}:{s.Path}" == site);
            return found is null ? Error(StatusCodes.Status404NotFound, "itemNotFound", "The site does not exist.") : Results.Json(new { id = found.Id });
        });

        // An upload session for a file of a drive: the address its chunks are put to.
        graph.MapPost("/v1.0/{**rest}", (HttpRequest request, JsonElement body) =>
        {
            var data = Load();
            if (Account(request, data) is not { } account)
                return Refused();

            var match = UploadSessionPath().Match(request.Path.Value!);
            if (!match.Success)
                return Error(StatusCodes.Status400BadRequest, "invalidRequest", "Only upload sessions are served here.");

            var drive = match.Groups["drive"].Value;
            if (drive == "me")
                drive = $"users/{account.UserId}";
            else if (drive.StartsWith("sites/", StringComparison.Ordinal) && data.Sites.All(s => $"sites/{s.Id}" != drive))
                return Error(StatusCodes.Status404NotFound, "itemNotFound", "The site does not exist.");

            var target = PrintRoutes.ResolveUnder(Path.Join(PrintRoutes.DeliveredFolder, "graph", drive), match.Groups["path"].Value);
            if (target is null)
                return Error(StatusCodes.Status400BadRequest, "invalidRequest", "Invalid file path.");

            var sessionId = Guid.NewGuid().ToString("N");
            var size = body.TryGetProperty("fileSize", out var fileSize) ? fileSize.GetInt64() : -1;
            Sessions[sessionId] = new UploadSession(target, size);
            return Results.Json(new
            {
                uploadUrl = $"{request.Scheme}://{request.Host}/upload/{sessionId}",
                expirationDateTime = DateTimeOffset.UtcNow.AddHours(1),
            });
        });

        // One chunk of an upload session ("Content-Range: bytes {from}-{to}/{size}"), in order.
        // The last one finishes the file and is answered with the item; the others with the range
        // still expected. The session's address is its authorization.
        graph.MapPut("/upload/{sessionId}", async (HttpRequest request, string sessionId) =>
        {
            if (!Sessions.TryGetValue(sessionId, out var session))
                return Error(StatusCodes.Status404NotFound, "itemNotFound", "The upload session does not exist.");

            if (!ContentRangeHeaderValue.TryParse(request.Headers.ContentRange, out var range)
                || range is not { From: { } from, To: { } to, Length: { } length } || to < from)
                return Error(StatusCodes.Status400BadRequest, "invalidRequest", "A Content-Range is required.");

            lock (session)
            {
                if (from != session.Received || (session.Size >= 0 && length != session.Size))
                    return Error(StatusCodes.Status416RangeNotSatisfiable, "invalidRange",
                        $"Expected the range starting at {session.Received} of {session.Size} bytes.");
                session.Received = to + 1;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(session.Target)!);
            var partial = session.Target + ".upload-" + sessionId;
            await using (var file = new FileStream(partial, from == 0 ? FileMode.Create : FileMode.Append))
                await request.Body.CopyToAsync(file);

            if (new FileInfo(partial).Length != to + 1)
            {
                Sessions.TryRemove(sessionId, out _);
                File.Delete(partial);
                return Error(StatusCodes.Status400BadRequest, "invalidRequest", "The chunk does not match its Content-Range.");
            }

            if (to + 1 < length)
                return Results.Json(new { nextExpectedRanges = new[] { $"{to + 1}-" } }, statusCode: StatusCodes.Status202Accepted);

            Sessions.TryRemove(sessionId, out _);
            File.Move(partial, session.Target, overwrite: true);
            var id = Guid.NewGuid().ToString("N");
            app.Logger.LogInformation("Graph: stored {File} ({Size} bytes) as item {Id}", session.Target, length, id);
            return Results.Json(new { id, name = Path.GetFileName(session.Target), size = length }, statusCode: StatusCodes.Status201Created);
        });
    }

    private static GraphData Load() =>
        JsonSerializer.Deserialize<DeliveryGraphData>(File.ReadAllText(DataFile), Json)!.Graph ?? new GraphData([], []);

    /// <summary>The account whose bearer token the request carries; null when no account holds it.</summary>
    private static GraphAccountData? Account(HttpRequest request, GraphData data)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            ? data.Accounts.FirstOrDefault(a => a.AccessToken == authorization[7..])
            : null;
    }

    private static IResult Refused() =>
        Error(StatusCodes.Status401Unauthorized, "InvalidAuthenticationToken", "The access token is not valid.");

    /// <summary>An error in Graph's form: {"error": {"code", "message"}}.</summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private sealed class UploadSession(string target, long size)
    {
        public string Target { get; } = target;
        public long Size { get; } = size;
        public long Received { get; set; }
    }
}

internal sealed record GraphAccountData(string AccessToken, string UserId);

internal sealed record GraphSiteData(string Id, string Hostname, string Path);

internal sealed record GraphData(List<GraphAccountData> Accounts, List<GraphSiteData> Sites);

internal sealed record DeliveryGraphData(GraphData? Graph);
