// Stands in for Volcengine AI MediaKit as VolcMediaKitClient calls it (VIDEOWORKBENCH_MEDIAKIT_BASE): a tool task's
// submission, its query and its result file, for subtitle erase and fast 1080p enhancement.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

/// <summary>
/// Each result is ffmpeg applied to the video the task names: the subtitle erase blurs the picture's
/// lower band (where burnt-in subtitles sit), the enhancement scales the picture to 1080 lines. The
/// same client token gives back the same task, as a second submission of one request would.
/// </summary>
public sealed class MediaKitService : IAsyncDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("standin-mediakit-").FullName;
    private readonly ConcurrentDictionary<string, Task<string>> tasks = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> clientTokens = new(StringComparer.Ordinal);
    private StandIn host = null!;

    /// <summary>Media the service is given by address (what the relay would serve).</summary>
    public PublishedMedia Media { get; } = new();
    public Uri Address => host.Address;
    /// <summary>VIDEOWORKBENCH_MEDIAKIT_BASE points here.</summary>
    public string ApiBase => Address + "api/v1";
    /// <summary>Every request the stand-in received, as "METHOD path".</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public static async Task<MediaKitService> StartAsync()
    {
        var service = new MediaKitService();
        service.host = await StandIn.StartAsync(app =>
        {
            app.Use(async (context, next) => { service.Requests.Enqueue(context.Request.Method + " " + context.Request.Path); await next(); });
            app.MapPost("/api/v1/tasks", service.SubmitAsync);
            app.MapGet("/api/v1/tasks/{id}", service.QueryAsync);
            StandIn.MapVideos(app, "/api/v1/results/{name}", service.folder);
        });
        return service;
    }

    public async ValueTask DisposeAsync()
    {
        await host.DisposeAsync();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private static IResult Error(int status, string code, string message) => Results.Json(new { error = new { code, message } }, statusCode: status);

    private static bool Authorized(HttpRequest request) => request.Headers.Authorization.ToString() is { Length: > 7 } value && value.StartsWith("Bearer ", StringComparison.Ordinal);

    private async Task<IResult> SubmitAsync(HttpRequest request)
    {
        if (!Authorized(request)) return Error(401, "Unauthorized", "missing api key");
        var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
        var tool = body["tool"]?.GetValue<string>() ?? "";
        var url = body["input"]?["video_url"]?.GetValue<string>() ?? "";
        var clientToken = body["client_token"]?.GetValue<string>() ?? "";
        string[]? filter = tool switch
        {
            "erase-video-subtitle-pro" => ["-filter_complex", "[0:v]split[a][b];[b]crop=iw:trunc(ih/10)*2:0:ih-trunc(ih/10)*2,boxblur=12:2[c];[a][c]overlay=0:H-h,setsar=1[v]", "-map", "[v]"],
            "enhance-video-fast" => ["-vf", "scale='if(gte(iw,ih),-2,1080)':'if(gte(iw,ih),1080,-2)':flags=lanczos,setsar=1", "-map", "0:v:0"],
            _ => null
        };
        if (filter is null) return Error(400, "InvalidParameter", "unknown tool " + tool);
        if (!Uri.TryCreate(url, UriKind.Absolute, out _)) return Error(400, "InvalidParameter", "input.video_url is required");
        var id = clientToken.Length > 0 ? clientTokens.GetOrAdd(clientToken, _ => Guid.NewGuid().ToString("N")) : Guid.NewGuid().ToString("N");
        tasks.GetOrAdd(id, _ => Task.Run(() => ProcessAsync(id, url, filter)));
        return Results.Json(new { task_id = id });
    }

    private async Task<string> ProcessAsync(string id, string url, string[] filter)
    {
        var input = await Media.FetchAsync(url, folder, CancellationToken.None);
        var name = id + ".mp4";
        await StandInMedia.RunAsync("ffmpeg", ["-v", "error", "-nostdin", "-y", "-i", input, .. filter, "-map", "0:a?",
            "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-c:a", "copy", Path.Combine(folder, name)], CancellationToken.None);
        return name;
    }

    private IResult QueryAsync(string id, HttpRequest request)
    {
        if (!Authorized(request)) return Error(401, "Unauthorized", "missing api key");
        if (!tasks.TryGetValue(id, out var task)) return Error(404, "NotFound", "no such task");
        if (!task.IsCompleted) return Results.Json(new { task_id = id, status = "running" });
        if (!task.IsCompletedSuccessfully) return Results.Json(new { task_id = id, status = "failed", error = new { message = task.Exception?.InnerException?.Message ?? "failed" } });
        return Results.Json(new { task_id = id, status = "succeeded", result = new { video_url = ApiBase + "/results/" + task.Result } });
    }
}
