/*
 * A stand-in for the real backend, an ASP.NET Core minimal API answering only the calls the client
 * makes under /api/public/apps/{appKey}/. Start it with
 *   dotnet run --project stubs/backend -- --urls http://127.0.0.1:18080
 * and point the programs at it with JIJIANLUPING_SERVER=http://127.0.0.1:18080. The client only
 * downloads update packages over https, so to try a download serve
 *   --urls https://127.0.0.1:18443
 * with ASP.NET's development certificate (on Windows trust it once: dotnet dev-certs https --trust).
 *
 * What arrives (registered installation ids, analytics batches, feedback) is kept in memory in the
 * BackendState singleton. What it answers comes from a JSON data file, read again on every request
 * so an edit applies at once: the dataPath argument, else the BACKEND_DATA environment variable,
 * else backend-data.json in the content root or beside the program. Its layout:
 *   "control":  { "default": { banned, banReason, level, groupAccess, groupEntryUrl, notice },
 *                 "installations": { "<installation id>": { fields that override the default } } }
 *   "update":   the UpdatePolicy served by app-update/ldyconfig, as is
 *   "release":  null, or { "versionCode": 5, "status": "PUBLISHED", "file": "path relative to the data file" }
 *   "replies":  { "<feedback id>": { "reply": "...", "repliedAt": "2026-12-01T10:00:00Z" } }
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JijianLuping.Backend;

/// <summary>
/// What the stand-in received, one per WebApplication, so tests running in parallel do not mix.
/// </summary>
public sealed class BackendState
{
    /// <summary>Installation id to the time it last registered through analytics/batches.</summary>
    public ConcurrentDictionary<string, DateTimeOffset> Registered { get; } = new();
    /// <summary>Every analytics batch body as received.</summary>
    public ConcurrentQueue<JsonNode> Batches { get; } = new();
    /// <summary>Feedback id to the body as received, plus the server's createdAt.</summary>
    public ConcurrentDictionary<string, JsonObject> Feedback { get; } = new();
}

public static class BackendStub
{
    public static WebApplication Create(string[] args, string? dataPath = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<BackendState>();
        var app = builder.Build();
        string file = Path.GetFullPath(dataPath ?? Environment.GetEnvironmentVariable("BACKEND_DATA") ??
            (File.Exists(Path.Combine(app.Environment.ContentRootPath, "backend-data.json"))
                ? Path.Combine(app.Environment.ContentRootPath, "backend-data.json")
                : Path.Combine(AppContext.BaseDirectory, "backend-data.json")));
        var state = app.Services.GetRequiredService<BackendState>();
        // Comments and trailing commas are allowed, since a person edits the file by hand.
        JsonObject Data() => JsonNode.Parse(File.ReadAllText(file), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
        var api = app.MapGroup("/api/public/apps/{appKey}");

        api.MapPost("analytics/batches", (JsonObject batch) =>
        {
            if (batch["installation"]?["id"]?.GetValueKind() != JsonValueKind.String)
            {
                return Results.BadRequest("installation.id is required");
            }
            state.Registered[batch["installation"]!["id"]!.GetValue<string>()] = DateTimeOffset.UtcNow;
            state.Batches.Enqueue(batch);
            return Results.Ok(new { sessions = batch["sessions"]?.AsArray().Count ?? 0, events = batch["events"]?.AsArray().Count ?? 0 });
        });

        api.MapGet("installations/{id}/control", (string id) =>
        {
            JsonNode? control = Data()["control"];
            // The installation's own fields override the default's.
            var answer = control?["default"]?.DeepClone() as JsonObject ?? new JsonObject();
            if (control?["installations"]?[id] is JsonObject own)
            {
                foreach (var (name, value) in own)
                {
                    answer[name] = value?.DeepClone();
                }
            }
            answer["banned"] ??= false;
            answer["knownInstallation"] = state.Registered.ContainsKey(id);
            return Results.Json(answer);
        });

        api.MapGet("app-update/ldyconfig", () => Results.Json(Data()["update"]));

        api.MapGet("releases/latest", (HttpRequest request, string appKey) =>
        {
            if (Data()["release"] is not JsonObject release)
            {
                return Results.NoContent();
            }
            long code = release["versionCode"]!.GetValue<long>();
            return Results.Json(new
            {
                versionCode = code,
                status = release["status"]?.GetValue<string>(),
                downloadUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/api/public/apps/{appKey}/releases/download/{code}"
            });
        });

        api.MapGet("releases/download/{versionCode:long}", (long versionCode) =>
        {
            // Serves the package only while the data file still names this version.
            if (Data()["release"] is not JsonObject release || release["versionCode"]?.GetValue<long>() != versionCode ||
                release["file"]?.GetValue<string>() is not { } name)
            {
                return Results.NotFound();
            }
            string package = Path.GetFullPath(name, Path.GetDirectoryName(file)!);
            return File.Exists(package) ? Results.File(package, "application/octet-stream", Path.GetFileName(package)) : Results.NotFound();
        });

        api.MapPost("feedback", (JsonObject feedback) =>
        {
            if (feedback["id"]?.GetValueKind() != JsonValueKind.String || feedback["installationId"]?.GetValueKind() != JsonValueKind.String)
            {
                return Results.BadRequest("id and installationId are required");
            }
            feedback["createdAt"] = DateTimeOffset.UtcNow;
            // The same id sent again keeps the first entry.
            bool added = state.Feedback.TryAdd(feedback["id"]!.GetValue<string>(), feedback);
            return Results.Ok(new { id = feedback["id"]!.GetValue<string>(), added });
        });

        api.MapGet("feedback/mine", (string installationId) =>
        {
            JsonNode? replies = Data()["replies"];
            return Results.Json(state.Feedback.Values
                .Where(f => f["installationId"]!.GetValue<string>() == installationId)
                .OrderByDescending(f => f["createdAt"]!.GetValue<DateTimeOffset>())
                .Select(f => new
                {
                    id = f["id"]!.GetValue<string>(),
                    content = f["content"]?.GetValue<string>() ?? "",
                    createdAt = f["createdAt"]!.GetValue<DateTimeOffset>(),
                    reply = replies?[f["id"]!.GetValue<string>()]?["reply"]?.GetValue<string>(),
                    repliedAt = replies?[f["id"]!.GetValue<string>()]?["repliedAt"]?.GetValue<string>()
                }));
        });
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
