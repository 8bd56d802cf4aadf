using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The 画面改编 job as the dialog runs it, through CreativePipeline, against the 典名 stand-in. The key comes
/// from a credential file of the test's own.
/// </summary>
public sealed class CreativeTests : IClassFixture<TornerexStandInFixture>, IDisposable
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
        File.Delete(credentials);
    }

    [Fact]
    public async Task AnalysedShotsAreGeneratedOnceAndJoinedAroundTheReshapedOriginal()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // An 8-second original with its sound.
        var info = await TestMedia.VideoAsync(folder, "原片.mp4", 8);
        var project = CreativeProject.Create("creator01", 9);
        project.Sources = [new TrackSegment(info.Path, info, 0, info.Duration)];
        project.Models = new TornerexSettings();
        project.Options.Viewpoint = "亲情比输赢更重要";
        var pipeline = new CreativePipeline();
        var work = Path.Combine(folder, "任务");

        await pipeline.CheckAsync(project, CancellationToken.None);
        await pipeline.AnalyzeAsync(project, work, _ => { }, CancellationToken.None);
        string output = await pipeline.GenerateAsync(project, work, _ => { }, CancellationToken.None);
        var written = File.GetLastWriteTimeUtc(output);
        string again = await pipeline.GenerateAsync(project, work, _ => { }, CancellationToken.None);

        // 8 s at 1.05 is about 7.62 s of original, so the plan is a 3 s intro, a 2 s summary and a
        // 4 s outro, each generated and spoken once even when generation is asked for twice.
        Assert.Equal(["intro", "summary", "outro"], project.Storyboard!.Shots.Select(s => s.Role));
        Assert.Equal([3, 2, 4], project.Storyboard.Shots.Select(s => s.Seconds));
        Assert.All(project.Storyboard.Shots, s => Assert.Equal(("已下载", "已下载"), (s.State, s.SpeechState)));
        Assert.Equal((output, written), (again, File.GetLastWriteTimeUtc(again)));
        Assert.True(project.Finished);
        var result = await new Transcoder().ProbeAsync(output);
        // The 8.5:16 canvas at a 720 short side, and 3 + 7.62 + 2 + 4 seconds long.
        Assert.Equal((720, 1356), (result.Width, result.Height));
        Assert.InRange(result.Duration, 16.4, 16.9);
        var saved = await CreativeProject.LoadAsync(Path.Combine(work, "画面改编任务.json"), CancellationToken.None);
        Assert.Equal(project.Storyboard.Title, saved.Storyboard!.Title);
    }
}
