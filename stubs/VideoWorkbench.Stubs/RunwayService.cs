// Stands in for Runway's developer API (https://api.dev.runwayml.com/v1/): video to video
// (video_to_video) and the task it starts (tasks/{id}).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace VideoWorkbench.Stubs;

/// <summary>
/// The video is ffmpeg applied to the input the request names: with a ratio ("W:H") the picture is
/// widened to it over a blurred fill of itself; without one it is mirrored and tightened, as a new
/// camera side. The result is named on <see cref="FileHost"/>.
/// </summary>
public sealed class RunwayService : IAsyncDisposable
{
    /// <summary>The host the answers name for their files.</summary>
    public const string FileHost = "outputs.runway.test";
    private static readonly JsonSerializerOptions Plain = new();
    private readonly string folder = Directory.CreateTempSubdirectory("standin-runway-").FullName;
    private readonly ConcurrentDictionary<string, Task<string>> tasks = new(StringComparer.Ordinal);
    private StandIn host = null!;

    /// <summary>Media the service is given by address (what the relay would serve).</summary>
    public PublishedMedia Media { get; } = new();
    public Uri Address => host.Address;
    /// <summary>VIDEOWORKBENCH_RUNWAY_BASE points here.</summary>
    public string ApiBase => Address + "v1/";

    public static async Task<RunwayService> StartAsync()
    {
        var service = new RunwayService();
        service.host = await StandIn.StartAsync(app =>
        {
            app.MapPost("/v1/video_to_video", service.SubmitAsync);
            app.MapGet("/v1/tasks/{id}", service.Task);
            StandIn.MapVideos(app, "/outputs/{name}", service.folder);
        });
        return service;
    }

    public async ValueTask DisposeAsync()
    {
        await host.DisposeAsync();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private static bool Authorized(HttpRequest request)
        => request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal) && request.Headers["X-Runway-Version"].ToString().Length > 0;

    private async Task<IResult> SubmitAsync(HttpRequest request, CancellationToken token)
    {
        if (!Authorized(request)) return Results.Json(new { error = "Invalid API key or version header." }, Plain, statusCode: 401);
        var body = await JsonNode.ParseAsync(request.Body, cancellationToken: token) ?? new JsonObject();
        var video = (string?)body["videoUri"] ?? "";
        var prompt = (string?)body["promptText"] ?? "";
        var ratio = Regex.Match((string?)body["ratio"] ?? "", @"^(\d+):(\d+)$");
        if (video.Length == 0 || prompt.Length == 0) return Results.Json(new { error = "videoUri and promptText are required." }, Plain, statusCode: 400);
        var id = Guid.NewGuid().ToString();
        tasks[id] = RenderAsync(id, video, ratio.Success ? (int.Parse(ratio.Groups[1].Value), int.Parse(ratio.Groups[2].Value)) : null);
        return Results.Json(new { id }, Plain);
    }

    private async Task<string> RenderAsync(string id, string video, (int Width, int Height)? ratio)
    {
        var work = Directory.CreateDirectory(Path.Combine(folder, id)).FullName;
        var input = await Media.FetchAsync(video, work, CancellationToken.None);
        var name = id + ".mp4";
        var filter = ratio is { } size
            ? $"split[a][b];[a]scale={size.Width}:{size.Height}:force_original_aspect_ratio=increase,crop={size.Width}:{size.Height},boxblur=20[fill];[b]scale={size.Width}:{size.Height}:force_original_aspect_ratio=decrease[main];[fill][main]overlay=(W-w)/2:(H-h)/2,setsar=1"
            : "hflip,crop=iw*0.9:ih*0.9,scale=trunc(iw/0.9/2)*2:trunc(ih/0.9/2)*2,setsar=1";
        await StandInMedia.RunAsync("ffmpeg", ["-v", "error", "-nostdin", "-y", "-i", input, "-filter_complex", "[0:v]" + filter,
            "-an", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-preset", "veryfast", Path.Combine(folder, name)], CancellationToken.None);
        return name;
    }

    private IResult Task(HttpRequest request, string id)
    {
        if (!Authorized(request)) return Results.Json(new { error = "Invalid API key or version header." }, Plain, statusCode: 401);
        if (!tasks.TryGetValue(id, out var work)) return Results.Json(new { error = "Task not found." }, Plain, statusCode: 404);
        if (!work.IsCompleted) return Results.Json(new { id, status = "RUNNING", progress = 0.5 }, Plain);
        if (work.IsFaulted) return Results.Json(new { id, status = "FAILED", failure = work.Exception!.InnerException!.Message }, Plain);
        return Results.Json(new { id, status = "SUCCEEDED", output = new[] { $"https://{FileHost}/outputs/{work.Result}" } }, Plain);
    }
}
