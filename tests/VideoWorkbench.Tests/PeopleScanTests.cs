using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Cloud people recognition as the V4 people step starts it: the working copy is made here, the upload goes through
/// the account relay, and the licence server stand-in refuses the stored session.
/// </summary>
public sealed class PeopleScanTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("people-scan");
    private readonly string root = V4Session.Root;

    public PeopleScanTests()
    {
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        V4Session.Root = Path.Combine(folder, "V4");
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        V4Session.Root = root;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task TheScanStopsAtTheRefusedSessionBeforeAnyUpload()
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", 3);
        var session = await V4Session.ImportAsync(video.Path, CancellationToken.None);
        AiAccountSetup.Save(AiService.Tornerex, "sk-standin-people-0123456789");
        CredentialStore.Save("stored-session-token", "DramaCutAssistant/Account/Session");

        var error = await Assert.ThrowsAsync<IOException>(() => V4People.ScanAsync(session, _ => { }, CancellationToken.None));

        Assert.Equal("请先登录软件，再进行云端人物识别。", error.Message);
        Assert.Equal("", CredentialStore.Load("DramaCutAssistant/Account/Session"));
        // Nothing was submitted, so no state file records an upload or a pending analysis.
        Assert.False(File.Exists(Path.Combine(V4People.CloudFolder(session), "识别记录.json")));
        Assert.Null(session.People);
    }

    [Fact]
    public async Task TheFaceLocationPromptCarriesTheDescriptionAsWritten()
    {
        var frame = Path.Combine(folder, "代表画面.jpg");
        await File.WriteAllBytesAsync(frame, [0xFF, 0xD8, 0xFF, 0xD9]);
        var person = new V4Person { Id = "p1", ReferenceFrame = frame, Description = "穿红色外套的\"短发\"女生" };

        var payload = System.Text.Json.JsonSerializer.SerializeToNode(await V4CloudGrounding.PayloadAsync([person], CancellationToken.None))!;

        // Quotes inside the description stay escaped; the Chinese text reaches the model as written.
        Assert.EndsWith("：\"穿红色外套的\\\"短发\\\"女生\"", (string)payload["messages"]![0]!["content"]![1]!["text"]!);
    }
}
