using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The V4 one-click run as its window starts it: the recipe comes from the workflow recipe stand-in, and a random mix
/// with the original sound needs no cloud service, so it runs here to its report.
/// </summary>
[Collection("StudioStorage")]
public sealed class V4AutoMixRunTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("v4-automix-run");
    private readonly string root = V4ShortDramaProduction.Root;

    public V4AutoMixRunTests()
    {
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        StudioStorage.TestRoot = Path.Combine(folder, "studio");
        V4ShortDramaProduction.Root = Path.Combine(folder, "短剧");
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        StudioStorage.TestRoot = null;
        V4ShortDramaProduction.Root = root;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task ARandomMixWithTheOriginalSoundEndsInAReportOnItsRebuiltCandidate()
    {
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 40);
        var options = new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random" };
        var messages = new List<string>();
        var job = await V4AutoMix.CreateAsync([video.Path], options, messages.Add, CancellationToken.None);

        var report = await V4AutoMix.RunAsync(job, messages.Add, CancellationToken.None);

        Assert.Equal(("待查看报告", ""), (job.Stage, job.LastError));
        Assert.Same(report, job.Report);
        Assert.Equal(await ProjectTransport.HashAsync(report.CandidatePath, CancellationToken.None), report.CandidateHash);
        // The candidate is the planned cut, compared in full, from the 40 s source, and its bytes differ from it.
        var candidate = await new Transcoder().ProbeAsync(report.CandidatePath, CancellationToken.None);
        Assert.InRange(report.ComparedSeconds, 1, report.SourceSeconds);
        Assert.InRange(candidate.Duration, report.ComparedSeconds - .15, report.ComparedSeconds + .15);
        Assert.Equal(video.Duration, report.SourceSeconds, 2);
        Assert.True(Assert.Single(report.FileFingerprints).BytesDiffer);
        Assert.StartsWith("1份视频 → ", report.Summary);
        Assert.True(File.Exists(report.CandidatePoster));
        Assert.Equal("5/5 · 生成导出报告，未替用户确认效果或导出", messages[^1]);
    }
}
