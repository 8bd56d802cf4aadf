using System.Net;
using System.Text;
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The 画面改编 job as the dialog runs it, through CreativePipeline, against a 典名 stand-in on this
/// machine. The key comes from a credential file of the test's own.
/// </summary>
public sealed class CreativeTests : IDisposable
{
    private const string Key = "sk-standin-creative-0123456789";
    private readonly string credentials = Path.Combine(Path.GetTempPath(), "CreativeTests_" + Guid.NewGuid().ToString("N") + ".json");

    public CreativeTests()
    {
        CredentialStore.TestFile = credentials;
        AiAccountSetup.Interactive = false;
        AiAccountSetup.Save(AiService.Tornerex, Key);
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_TORNEREX_BASE", null);
        File.Delete(credentials);
    }

    [Fact]
    public async Task AnalysedShotsAreGeneratedOnceAndJoinedAroundTheReshapedOriginal()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var ffmpeg = new Transcoder().Ffmpeg;
        // An 8-second landscape original, a 5-second portrait picture the service returns for every
        // shot, and a 1-second spoken line.
        string source = Path.Combine(folder, "原片.mp4"), shot = Path.Combine(folder, "shot.mp4"), voice = Path.Combine(folder, "voice.wav");
        await ProcessRunner.RunAsync(ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=s=320x180:r=25:d=8", "-f", "lavfi", "-i", "sine=f=440:d=8", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", source], folder);
        await ProcessRunner.RunAsync(ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=s=180x320:r=25:d=5", "-c:v", "libx264", "-pix_fmt", "yuv420p", shot], folder);
        await ProcessRunner.RunAsync(ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "sine=f=660:d=1", "-ar", "32000", "-ac", "1", voice], folder);
        byte[] picture = await File.ReadAllBytesAsync(shot);
        string speech = Convert.ToHexString(await File.ReadAllBytesAsync(voice));
        int submitted = 0, spoken = 0;
        await using var service = new TestService((request, body, address) =>
        {
            if (request.Headers["Authorization"] is { } auth && auth != "Bearer " + Key) return (401, "{}"u8.ToArray());
            string path = request.Url!.AbsolutePath;
            if (path == "/api/v1/chat/completions")
            {
                var answer = JsonSerializer.Serialize(new
                {
                    title = "雨夜里的选择", keywords = new[] { "反转", "亲情" }, context = "一家人在雨夜团聚。",
                    shots = new[]
                    {
                        new { narration = "这一夜，所有人都在等一个答案。", visual = "雨夜街头，一盏路灯下的背影。" },
                        new { narration = "原来他早就知道。", visual = "桌上的旧照片特写。" },
                        new { narration = "你会怎么选？评论区告诉我。", visual = "清晨的窗台，雨停了。" }
                    }
                });
                return (200, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = answer } } } })));
            }
            if (path == "/api/v1/video/generation") return (200, Encoding.UTF8.GetBytes($"{{\"data\":{{\"task_id\":\"task-{Interlocked.Increment(ref submitted)}\"}}}}"));
            if (path.StartsWith("/api/v1/video/generation/", StringComparison.Ordinal))
                return (200, Encoding.UTF8.GetBytes($"{{\"data\":{{\"status\":\"succeeded\",\"url\":\"{address}files/shot.mp4\"}}}}"));
            if (path == "/api/v1/files/shot.mp4") return (200, picture);
            if (path == "/api/v1/audio/speech")
            {
                Interlocked.Increment(ref spoken);
                return (200, Encoding.UTF8.GetBytes($"{{\"data\":{{\"audio\":\"{speech}\"}},\"base_resp\":{{\"status_code\":0}}}}"));
            }
            return (404, "{}"u8.ToArray());
        });
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_TORNEREX_BASE", service.Base.ToString());
        var info = await new Transcoder().ProbeAsync(source);
        var project = CreativeProject.Create("creator01", 9);
        project.Sources = [new TrackSegment(source, info, 0, info.Duration)];
        project.Models = new TornerexSettings();
        project.Options.Viewpoint = "亲情比输赢更重要";
        var pipeline = new CreativePipeline();
        var work = Path.Combine(folder, "任务");

        await pipeline.CheckAsync(project, CancellationToken.None);
        await pipeline.AnalyzeAsync(project, work, _ => { }, CancellationToken.None);
        string output = await pipeline.GenerateAsync(project, work, _ => { }, CancellationToken.None);
        string again = await pipeline.GenerateAsync(project, work, _ => { }, CancellationToken.None);

        // 8 s at 1.05 is about 7.62 s of original, so the plan is a 3 s intro, a 2 s summary and a
        // 4 s outro, each generated and spoken once even when generation is asked for twice.
        Assert.Equal(["intro", "summary", "outro"], project.Storyboard!.Shots.Select(s => s.Role));
        Assert.Equal([3, 2, 4], project.Storyboard.Shots.Select(s => s.Seconds));
        Assert.All(project.Storyboard.Shots, s => Assert.Equal(("已下载", "已下载"), (s.State, s.SpeechState)));
        Assert.Equal((3, 3), (submitted, spoken));
        Assert.Equal(output, again);
        Assert.True(project.Finished);
        var result = await new Transcoder().ProbeAsync(output);
        // The 8.5:16 canvas at a 720 short side, and 3 + 7.62 + 2 + 4 seconds long.
        Assert.Equal((720, 1356), (result.Width, result.Height));
        Assert.InRange(result.Duration, 16.4, 16.9);
        var saved = await CreativeProject.LoadAsync(Path.Combine(work, "画面改编任务.json"), CancellationToken.None);
        Assert.Equal("雨夜里的选择", saved.Storyboard!.Title);
    }
}
