/*
 * Exercises the automatic-mix stage through real ffmpeg runs and small in-process doubles: music
 * choice and file checks, wizard step fingerprints, the tool-route check, error decoding in
 * McpHttpClient, the health report, episode ordering, long-audio comparison and reuse of cloud
 * picture results. MakeAsync generates each test's media on demand into a temporary folder
 * belonging to the instance, and Dispose removes that folder. xUnit builds a new instance for each
 * test, so no two tests share files.
 */
using System.Net;
using System.Text;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class V4AutoMixTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" form (32 hex digits, no hyphens) keeps parallel runs apart, and the folder
    /// exists before any test body runs because it is created as the field initializes.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vwb-v4mix-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

    private async Task<string> MakeAsync(string name, params string[] inputs)
    {
        var path = Path.Combine(folder, name);
        // The caller's arguments are spliced between the fixed options and the output path. "-y"
        // overwrites an existing file, "-nostdin" keeps ffmpeg from waiting on the console, and
        // the output's extension picks the container, so a name ending in .wav or .mp4 decides the
        // format.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", .. inputs, path]);
        return path;
    }

    [Fact]
    public async Task PickedLocalMusicIsBoundByHashAndProbe()
    {
        // The music dialog's choice of a local file, as its accept button makes it.
        var music = await MakeAsync("配乐.wav", "-f", "lavfi", "-i", "sine=frequency=330:sample_rate=48000:duration=3");
        var options = V4AutoMixMusic.FromChoice(true, "", music, false);
        Assert.Equal("local", options.Source);
        Assert.Equal(Path.GetFullPath(music), options.LocalPath);
        // 64 characters is the length of 32 bytes written in hex.
        Assert.Equal(64, options.LocalHash.Length);
        Assert.InRange(options.LocalInfo!.Duration, 2.9, 3.1);
        V4AutoMixMusic.Validate(options);
    }

    [Fact]
    public async Task AVideoIsRefusedAsBackgroundMusic()
    {
        var video = await MakeAsync("视频.mp4", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-shortest");
        // The file has both an H.264 picture and a tone, each cut to 2 s by -shortest. Carrying
        // audio is not enough, and ValidateFile must throw IOException for it.
        Assert.Throws<IOException>(() => V4AutoMixMusic.ValidateFile(video, false));
    }

    [Fact]
    public void AnEmptyStepSignatureNeverCountsAsDone()
    {
        var session = new V4Session();
        Assert.False(session.MatchesWizardFingerprints("", 0));
        session.WizardFingerprints[1] = new string('a', 64);
        // A stored signature at slot 1 matches only the identical string, while a different string
        // of the same length is refused.
        Assert.True(session.MatchesWizardFingerprints(new string('a', 64), 1));
        Assert.False(session.MatchesWizardFingerprints(new string('b', 64), 1));
    }

    [Fact]
    public void RecognitionNeedsTheAudioToolOnTheRoute()
    {
        Assert.Throws<IOException>(() => McpToolset.RequireService([], "minimax-audio"));
        McpToolset.RequireService(["minimax-audio"], "minimax-audio");
    }

    [Fact]
    public async Task AToolErrorKeepsItsTraceId()
    {
        // A loopback JSON-RPC endpoint that answers every call with an error carrying a trace id.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system choose a free port, and the listener is stopped at
        // once so HttpListener can register that number.
        port.Start(); var number = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{number}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // The JSON-RPC error object carries the trace id inside its data member, and the
            // assertion below needs McpToolException.TraceId to be read from there.
            var body = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":\"x\",\"error\":{\"code\":-32000,\"message\":\"busy\",\"data\":{\"trace_id\":\"t-42\"}}}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        using var client = new McpHttpClient(new McpRoute($"http://127.0.0.1:{number}/", "package", "", []));
        var error = await Assert.ThrowsAsync<McpToolException>(() => client.CallAsync("tools/list", new { capability = AudioProviderProfile.Audio }, CancellationToken.None));
        Assert.Equal("t-42", error.TraceId);
        await serve;
    }

    [Fact]
    public void TheV4SelfCheckFindsTheWorkflowPartsBesideTheProgram()
    {
        // The --v4-health mode as V4App.Main runs it, on this test output.
        var report = Path.Combine(folder, "报告", "v4-health.json");
        // The report's folder does not exist beforehand, so reading the file back depends on Run
        // creating the whole path.
        var code = V4Health.Run(report);
        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(report));
        var checks = json.RootElement.GetProperty("checks").EnumerateArray().Select(item => item.GetString()).ToList();
        Assert.Contains("品牌与浅色界面资源完整", checks);
        var ok = json.RootElement.GetProperty("ok").GetBoolean();
        Assert.Equal(ok ? 0 : 1, code);
        if (ok) Assert.Contains("原两套普通检测算法文件完整", checks);
        // Without the WPF runtime the window types cannot load here, so the check stops at the first window,
        // after the version, the resources and the update, delivery and guide parts were found.
        else Assert.Contains("工作流组件缺失：V4AutoMixWindow", json.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void EpisodesAreOrderedByTheirNumbersNotTheirText()
    {
        // The order ImportEpisodeFilesAsync gives the picked files before the task is made.
        Assert.Equal(["第2集.mp4", "第10集.mp4"], V5CommonWorkflow.OrderedFiles(["第10集.mp4", "第2集.mp4"]));
    }

    [Fact]
    public async Task ATenMinuteMixHeardEightyMillisecondsLateIsComparedInFullAcrossItsBlocks()
    {
        // 600.3 s of noise and the same noise 80 ms later: blocks of 300, 300 and 0.3 s, each aligned by the lag search.
        var baseline = await MakeAsync("基线.wav", "-f", "lavfi", "-i", "anoisesrc=color=pink:seed=7:sample_rate=8000:duration=600.3", "-c:a", "pcm_s16le");
        // adelay=80:all=1 pushes every channel back 80 ms, and -t 600.3 trims the result to the
        // baseline's length. The last 80 ms of the baseline therefore have no counterpart in the
        // candidate.
        var candidate = await MakeAsync("成片.wav", "-i", baseline, "-af", "adelay=80:all=1", "-t", "600.3", "-c:a", "pcm_s16le");

        var report = await V4AudioReuse.CompareAsync(baseline, candidate, Path.Combine(folder, "音频检测"), _ => { }, CancellationToken.None);

        // The 599.9 s lower bound leaves room only for the lag and alignment loss, so the blocks
        // together must cover nearly all 600.3 s, not just the first 300 s block.
        Assert.InRange(report.ComparedSeconds, 599.9, 600.31);
        Assert.True(report.SimilarityPercent > 85, report.Summary);
        Assert.True(File.Exists(report.FilePath));
    }

    /// <summary>A cloud picture service that returns the given file for its one task, counting the downloads.</summary>
    private sealed class VisualStandIn(string result) : IV4CloudCharacterService
    {
        public int Downloads;
        public Task PrepareAsync(CancellationToken token) => Task.CompletedTask;
        /// <summary>
        /// The id has 43 characters, the length Relay in the delivery tests gets from 32 random
        /// bytes in unpadded base64url.
        /// </summary>
        public Task<(string Id, string Url)> UploadAsync(string path, CancellationToken token) => Task.FromResult((new string('r', 43), "https://relay.example.com/input.mp4"));
        public Task<string> SubmitAsync(object payload, double seconds, CancellationToken token) => Task.FromResult("task-1");
        public Task DownloadAsync(string taskId, string output, Action<string> progress, CancellationToken token)
        {
            Downloads++;
            File.Copy(result, output, true);
            return Task.CompletedTask;
        }
        public Task RemoveAsync(string id) => Task.CompletedTask;
    }

    [Fact]
    public async Task ADownloadedCloudPictureIsAcceptedAndTheNextRunReusesItWithoutDownloadingAgain()
    {
        var clip = await MakeAsync("短段.mp4", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=4", "-f", "lavfi", "-i", "sine=duration=4", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");
        // hue=s=0 strips the colour and no audio is added, so the returned file's bytes differ
        // plainly from the clip's.
        var result = await MakeAsync("云端返回.mp4", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=4", "-vf", "hue=s=0", "-c:v", "libx264", "-pix_fmt", "yuv420p");
        var service = new VisualStandIn(result);
        var work = Path.Combine(folder, "云端画面");

        var raw = await V4AutoMixVisualCloud.GenerateAsync(clip, "改成水彩画风格", work, null, CancellationToken.None, service);

        Assert.Equal(await ProjectTransport.HashAsync(result, CancellationToken.None), await ProjectTransport.HashAsync(raw, CancellationToken.None));
        // The same clip, prompt and work folder give back the same path, and the download count
        // below stays at one, so the saved result is reused rather than fetched again.
        Assert.Equal(raw, await V4AutoMixVisualCloud.GenerateAsync(clip, "改成水彩画风格", work, null, CancellationToken.None, service));
        Assert.Equal(1, service.Downloads);
    }
}
