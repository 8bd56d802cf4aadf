using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Semantic adaptation as its dialog runs it, with the 典名 analysis it uses, against the stand-in: the frames are
/// sampled, the plan and its audit are asked for and checked, and the task is kept. Voicing and the cards need WPF.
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
    public async Task TheNarrativeIsReorderedAroundTheSampledFramesAndPassesItsAudit()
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

        await SemanticProduction.AnalyzeAsync(project, new DubbingScript(), new SemanticAnalysis(), log.Add, CancellationToken.None);

        // Eight frames at the 1 s segment midpoints were sent; the plan passed the checks and then its audit.
        Assert.Equal(8, Directory.EnumerateFiles(project.Folder, "语义样本_*.jpg").Count());
        Assert.Equal(["典名正在重排叙事并核对补充观点", "核对新增观点是否有独立内容及依据"], log);
        var parts = project.Plan!.Parts;
        Assert.Equal(project.Roles, parts.Select(p => p.Role));
        // The opening quotes the last three segments and the look back the first three: the quotes run in reverse.
        Assert.Equal(new[] { ("result", 5d, 8d), ("cause", 0d, 3d) }, parts.Where(p => p.Kind == "source").Select(p => (p.Role, p.Start, p.End)));
        Assert.All(parts.Where(p => p.Kind == "addition"), p => Assert.True(p.Narration.StartsWith("我的理解", StringComparison.Ordinal) && project.OriginalText.Contains(p.Evidence, StringComparison.Ordinal)));
        Assert.True(project.Audit!.CoreExpressionChanged);
        Assert.Equal(parts.Where(p => p.Kind == "addition").Select(p => p.Id), project.Audit.Additions.Where(a => a.NewReasoning && a.Supported).Select(a => a.PartId));
        Assert.Equal(parts.Select(p => (p.Id, p.Narration)), project.Sentences.Select(s => (s.Id, s.Text)));
        var saved = await SemanticProject.LoadAsync(project.FileName, CancellationToken.None);
        Assert.Equal(project.AuditHash(), saved.AuditFingerprint);
    }
}
