using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Cloud character replacement as the V4 character step runs it: the clock check, the part plan and the input short
/// are made here, the upload goes through the account relay, and the licence server stand-in refuses the session.
/// </summary>
public sealed class CharacterSwapTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("character-swap");

    public CharacterSwapTests()
    {
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private async Task<string> PictureAsync(string name, string source)
    {
        var path = Path.Combine(folder, name);
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", source, "-frames:v", "1", path]);
        return path;
    }

    [Fact]
    public async Task TheSwapPreparesItsInputThenStopsAtTheRefusedSession()
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", 4);
        var clip = TestMedia.Clip(video, 0, 0, video.Duration);
        var options = new CharacterOptions
        {
            Photo = await PictureAsync("参考照片.png", "testsrc=size=320x320"),
            CloudTarget = new V4CloudTarget
            {
                Id = "p1", Description = "画面中央的人物", Uncertainty = "", Box = [0.3, 0.2, 0.4, 0.6], ReferenceAt = 1.5,
                ReferenceFrame = await PictureAsync("原人物.png", "testsrc2=size=320x240"),
                Ranges = [new V4PersonRange { Start = 1, End = 2.5, Confirmed = true, View = "front" }]
            }
        };
        AiAccountSetup.Save(AiService.Tornerex, "sk-standin-swap-0123456789");
        CredentialStore.Save("stored-session-token", "DramaCutAssistant/Account/Session");
        var work = Path.Combine(folder, "换人");

        var error = await Assert.ThrowsAsync<IOException>(() => new V4CharacterEngine().GenerateAsync(clip, options, work, _ => { }, CancellationToken.None));

        Assert.Equal("请先登录软件，再进行云端换人。", error.Message);
        Assert.Equal("", CredentialStore.Load("DramaCutAssistant/Account/Session"));
        // The confirmed 1.5 s range was widened to the 2 s the service needs and cut as the upload short; nothing was sent.
        var input = Assert.Single(Directory.EnumerateFiles(work, "云端输入_*.mp4", SearchOption.AllDirectories));
        Assert.InRange((await new Transcoder().ProbeAsync(input, CancellationToken.None)).Duration, 1.95, 2.1);
        Assert.DoesNotContain(Directory.EnumerateFiles(work, "分段_*.json", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("\"SubmissionPending\":true"));
    }
}
