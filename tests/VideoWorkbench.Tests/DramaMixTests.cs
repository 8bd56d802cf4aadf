using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class DramaMixTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "DramaMixTests_" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    [Fact]
    public async Task InspectionRefusesAnalysisUntilTheEpisodeOrderIsConfirmed()
    {
        var session = new DramaMixSession();
        session.Options.Model = "qwen3.5-plus";
        var inspection = await DramaMixProduction.InspectAsync(session, folder, _ => { }, CancellationToken.None);
        Assert.False(inspection.CanAnalyze);
        Assert.Contains(inspection.Issues, issue => issue.Source == "集序" && issue.Blocking);
        Assert.Equal(0, inspection.AnalysisParts);
    }

    [Fact]
    public void SavedStageReadsBackToTheSameRecordAndKeepsItsReplyOutOfTheIndex()
    {
        // CheckPersistedAsync compares the hash of what is on disk with what is in memory, so a
        // saved analysis and its stage details must read back to exactly the same text.
        var episode = Guid.NewGuid();
        var sentence = Guid.NewGuid();
        var request = new DramaMixRequest("分集分析", "剧情精剪", "qwen3.5-plus", 60, 1, "通用", "",
            [new DramaMixEpisodeContext(episode, 1, 0, "第一集")], [new DramaMixCandidate(sentence, episode, 1, 2.5, "你终于来了")], []);
        var result = new DramaMixRecommendation([new DramaMixBeat(Guid.NewGuid(), "重逢", "两人重逢。", [sentence], [new DramaMixQuote(sentence, "终于来了")])], []);
        var stage = new DramaMixStage { Request = request, Result = result, RawResponse = "{\"choices\":[]}", State = "已完成", Submissions = 1, SubmittedAt = DateTimeOffset.UtcNow };
        var analysis = new DramaMixAnalysis { FlowVersion = 2, Fingerprint = new string('a', 64), EvidenceFingerprint = new string('b', 64), Stages = [stage], PlanIds = [Guid.Empty] };

        var index = JsonSerializer.Serialize(analysis, JsonStore.Options);
        Assert.DoesNotContain("\"Request\"", index);
        Assert.DoesNotContain("\"Result\"", index);
        Assert.DoesNotContain("\"RawResponse\"", index);
        var loaded = JsonSerializer.Deserialize<DramaMixAnalysis>(index, JsonStore.Options)!;
        Assert.Equal(index, JsonSerializer.Serialize(loaded, JsonStore.Options));

        var details = JsonSerializer.Serialize(new DramaMixStageDetails(stage.Request, stage.Result, stage.RawResponse), JsonStore.Options);
        var read = JsonSerializer.Deserialize<DramaMixStageDetails>(details, JsonStore.Options)!;
        Assert.Equal(details, JsonSerializer.Serialize(read, JsonStore.Options));
        Assert.Equal("终于来了", read.Result!.Beats[0].Quotes[0].Quote);
    }
}
