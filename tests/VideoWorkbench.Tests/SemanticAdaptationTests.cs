using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Semantic adaptation as its dialog runs it, with the 典名 analysis it uses, against the stand-in. The stand-in
/// answers from the prompt's material alone and cannot give the six-part plan in role order with reversed quotes
/// (the prompt names its fields in words; its parts come back as no list), so the test shows the job's core sampling
/// the frames, asking the service and refusing the answer before anything is kept; the plan rules are tested locally
/// in StudioToolsTests.
/// </summary>
public sealed class SemanticAdaptationTests : IClassFixture<TornerexStandInFixture>, IDisposable
{
    private readonly string folder = TestMedia.Folder("semantic-adaptation");

    public SemanticAdaptationTests()
    {
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task AnAnswerOutsideThePlanFormatIsRefusedBeforeAnythingIsKept()
    {
        var video = await TestMedia.VideoAsync(folder, "原片.mp4", 8);
        var original = new CompositionProject { Engaged = true };
        original.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, video.Duration));
        var project = new SemanticProject
        {
            Original = original, Folder = Path.Combine(folder, "语义改编"), AnalysisModel = "qwen3.5-plus",
            OriginalText = "今天我们试了三种煮面的方法。第一种水开再下面，面条最筋道。第二种冷水下面，面条容易糊。最后我们发现火候比时间更重要。"
        };
        AiAccountSetup.Save(AiService.Tornerex, "sk-standin-semantic-0123456789");
        var log = new List<string>();

        var error = await Assert.ThrowsAsync<IOException>(() => SemanticProduction.AnalyzeAsync(project, new DubbingScript(), new SemanticAnalysis(), log.Add, CancellationToken.None));

        Assert.Equal("典名分析结果不是约定的格式，请核对服务记录后再决定是否重试。", error.Message);
        // Eight frames at the segment midpoints were sampled for the request; no audit ran and nothing was saved.
        Assert.Equal(8, Directory.EnumerateFiles(project.Folder, "语义样本_*.jpg").Count());
        Assert.Equal(["典名正在重排叙事并核对补充观点"], log);
        Assert.Null(project.Plan);
        Assert.Null(project.Audit);
        Assert.Empty(project.Sentences);
        Assert.False(File.Exists(project.FileName));
    }
}
