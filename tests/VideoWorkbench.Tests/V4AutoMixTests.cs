using System.Net;
using System.Text;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class V4AutoMixTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vwb-v4mix-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

    private async Task<string> MakeAsync(string name, params string[] inputs)
    {
        var path = Path.Combine(folder, name);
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
        Assert.Equal(64, options.LocalHash.Length);
        Assert.InRange(options.LocalInfo!.Duration, 2.9, 3.1);
        V4AutoMixMusic.Validate(options);
    }

    [Fact]
    public async Task AVideoIsRefusedAsBackgroundMusic()
    {
        var video = await MakeAsync("视频.mp4", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=2", "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-shortest");
        Assert.Throws<IOException>(() => V4AutoMixMusic.ValidateFile(video, false));
    }

    [Fact]
    public void AnEmptyStepSignatureNeverCountsAsDone()
    {
        var session = new V4Session();
        Assert.False(session.MatchesWizardFingerprints("", 0));
        session.WizardFingerprints[1] = new string('a', 64);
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
        port.Start(); var number = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{number}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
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
}
