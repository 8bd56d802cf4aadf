/*
 * Exercises DramaMixProduction and ContentExtractProduction on real two-second clips that ffmpeg
 * builds in a per-test temp folder. EpisodesAsync imports two episodes, attaches two subtitle cues
 * to each and confirms their order, because InspectAsync refuses analysis until the order is
 * confirmed. Two IDramaMixPlanner classes replace the story service: EpisodePlanner answers each
 * stage predictably and counts calls, and LostAnswerPlanner hands over a reply and then throws.
 * The tests follow analysis through rendering, reply recovery, plan deletion, restoring a moved
 * task folder and refused episode removal, and finish with serialization round trips of the saved
 * analysis records.
 */
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class DramaMixTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own GUID-named folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "DramaMixTests_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The delete runs only if a test created the folder; unlike the other classes, an exception
    /// here is not caught.
    /// </summary>
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>A 2 s 320×240 clip with a tone of its own, made by ffmpeg's test sources.</summary>
    private async Task<string> ClipAsync(string name, int tone = 440)
    {
        // The 素材 subfolder is created on first use; CreateDirectory simply returns it on the next
        // call.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "素材")).FullName, name);
        // testsrc2 supplies 2 s of 320×240 video at 25 fps and sine supplies a 2 s tone at 48 kHz;
        // both are mapped into one H.264/AAC file, and -shortest ends it at the shorter stream.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=2",
            "-f", "lavfi", "-i", $"sine=frequency={tone}:sample_rate=48000:duration=2", "-map", "0:v", "-map", "1:a", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        return path;
    }

    /// <summary>
    /// Both cues fit inside a 2 s clip, at 0.2–1 s and 1.1–1.9 s, so each lasts 0.8 s with a 0.1 s
    /// gap between them.
    /// </summary>
    private static List<CaptionCue> Cues(string first, string second) =>
        [new CaptionCue { Text = first, Start = .2, End = 1 }, new CaptionCue { Text = second, Start = 1.1, End = 1.9 }];

    /// <summary>Two episodes with provided subtitles (two sentences each) and a confirmed order.</summary>
    private async Task<DramaMixSession> EpisodesAsync()
    {
        var session = new DramaMixSession();
        session.Options.Model = "qwen3.5-plus";
        session.Options.TargetSeconds = 60;
        // Renders go to 成品 under the test folder, with subtitles turned off.
        session.Options.Output.OutputFolder = Path.Combine(folder, "成品");
        session.Options.Output.Subtitles = false;
        var task = Path.Combine(folder, "任务");
        // The second episode uses a 660 Hz tone, so the two imported files differ in sound.
        var imported = await DramaMixProduction.ImportAsync(session, [await ClipAsync("第1集.mp4"), await ClipAsync("第2集.mp4", 660)], task, _ => { }, CancellationToken.None);
        Assert.Equal(2, imported.Episodes.Count);
        await DramaMixProduction.ImportSubtitlesAsync(session, session.Episodes[0].Id, Cues("你终于来了。", "我等了很久。"), task, CancellationToken.None);
        await DramaMixProduction.ImportSubtitlesAsync(session, session.Episodes[1].Id, Cues("为什么不早说？", "现在说还不晚。"), task, CancellationToken.None);
        // Confirming the order comes last; without it InspectAsync reports a blocking 集序 issue, as
        // a later test shows.
        await DramaMixProduction.ConfirmOrderAsync(session, task, CancellationToken.None);
        return session;
    }

    /// <summary>Stands in for the story service: one beat per episode, then one plan of all beats.</summary>
    private sealed class EpisodePlanner : IDramaMixPlanner
    {
        /// <summary>
        /// Counts every AnalyzeAsync call, so a test can tell how many stage requests were made.
        /// </summary>
        internal int Calls;
        public Task<DramaMixRecommendation> AnalyzeAsync(DramaMixRequest request, CancellationToken token)
        {
            Calls++;
            // For 分集分析, candidates are grouped by episode into one beat each, with the beat id
            // left as Guid.Empty; its title and only quote come from the group's first candidate,
            // and it lists every candidate id in the group. Any other stage gets one plan, 重逢,
            // built from all the request's beats.
            if (request.Stage == "分集分析")
                return Task.FromResult(new DramaMixRecommendation(request.Candidates.GroupBy(candidate => candidate.EpisodeId).Select(group =>
                    new DramaMixBeat(Guid.Empty, group.First().Text, "依据对白整理的事件。", group.Select(candidate => candidate.Id).ToList(),
                        [new DramaMixQuote(group.First().Id, group.First().Text)])).ToList(), []));
            return Task.FromResult(new DramaMixRecommendation([], [new DramaMixSuggestedPlan("重逢", "两人重逢后解释迟到，待回看核对。", request.Beats.Select(beat => beat.Id).ToList(), [])]));
        }
    }

    /// <summary>Hands the service reply over, then loses the connection before the answer is used.</summary>
    private sealed class LostAnswerPlanner(string reply) : IDramaMixResponseCapturePlanner, IDramaMixPlanner
    {
        internal int Calls;
        public async Task<DramaMixRecommendation> AnalyzeAsync(DramaMixRequest request, Func<string, Task> captureResponse, CancellationToken token)
        {
            Calls++;
            // The reply reaches the capture callback before the HttpRequestException is thrown, so
            // the failed call still leaves a captured response.
            await captureResponse(reply);
            throw new HttpRequestException("连接中断");
        }
        /// <summary>
        /// This overload forwards with a callback that discards the reply, and it still counts the
        /// call and throws.
        /// </summary>
        public Task<DramaMixRecommendation> AnalyzeAsync(DramaMixRequest request, CancellationToken token) => AnalyzeAsync(request, _ => Task.CompletedTask, token);
    }

    [Fact]
    public async Task AnalysedPlanIsRenderedFromTheOriginalSentencesInEpisodeOrder()
    {
        var session = await EpisodesAsync();
        var task = Path.Combine(folder, "任务");
        var planner = new EpisodePlanner();

        var analysis = await DramaMixProduction.AnalyzeAsync(session, task, _ => { }, CancellationToken.None, planner);

        Assert.Equal("已完成", analysis.State);
        // Two calls in total: one 分集分析 request and one plan request.
        Assert.Equal(2, planner.Calls);
        var plan = Assert.Single(session.Plans);
        // The analysis's first plan slot holds the id of the plan it produced.
        Assert.Equal(analysis.PlanIds[0], plan.Id);
        // The picks keep episode order and sentence order, and carry the subtitle text as
        // imported.
        Assert.Equal(new[] { "你终于来了。", "我等了很久。", "为什么不早说？", "现在说还不晚。" }, plan.Picks.Select(pick => pick.Text));
        // PrepareAsync runs before RunAsync; both take the ids of the plans to render.
        await DramaMixProduction.PrepareAsync(session, [plan.Id], task, _ => { }, CancellationToken.None);
        await DramaMixProduction.RunAsync(session, [plan.Id], task, _ => { }, CancellationToken.None);
        // plan.Error becomes the failure message when the state is not 已完成.
        Assert.True(plan.State == "已完成", plan.Error);
        var video = await new Transcoder().ProbeAsync(plan.Video, CancellationToken.None);
        // The rendered length must be within 0.2 s of plan.Seconds.
        Assert.InRange(video.Duration, plan.Seconds - .2, plan.Seconds + .2);
    }

    [Fact]
    public async Task SavedReplyIsCheckedAgainWithoutSubmittingTheStageAgain()
    {
        var session = await EpisodesAsync();
        var task = Path.Combine(folder, "任务");
        // The reply names sentences s0–s3, and each quote is its cue's text without the closing
        // punctuation.
        var content = """{"beats":[{"title":"重逢","summary":"两人重逢。","sentenceIds":["s0","s1"],"quotes":[{"sentenceId":"s0","quote":"你终于来了"}]},{"title":"解释","summary":"说明迟到。","sentenceIds":["s2","s3"],"quotes":[{"sentenceId":"s2","quote":"为什么不早说"}]}],"plans":[]}""";
        // The content is wrapped as choices[0].message.content, the shape of a chat-completion
        // reply.
        var planner = new LostAnswerPlanner(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } }));

        var analysis = await DramaMixProduction.AnalyzeAsync(session, task, _ => { }, CancellationToken.None, planner);
        var stage = Assert.Single(analysis.Stages);
        // With the reply captured but the call failed, the single stage is left in 需核对结果.
        Assert.Equal("需核对结果", stage.State);

        await DramaMixProduction.RecoverCapturedResponseAsync(session, analysis.Id, stage.Id, task, CancellationToken.None);

        // Calls is still 1, so recovery read the saved reply and sent no new request.
        Assert.Equal(1, planner.Calls);
        Assert.Equal("已完成", stage.State);
        Assert.Equal(new[] { "重逢", "解释" }, stage.Result!.Beats.Select(beat => beat.Title));
        // Reloading from the task folder shows that the recovered state was also written to disk.
        Assert.Equal("已完成", (await DramaMixSession.LoadAsync(task)).Analyses.Single().Stages.Single().State);
    }

    [Fact]
    public async Task DeletedPlanFreesItsVersionSlotAndStaysDeletedAfterRestore()
    {
        var session = await EpisodesAsync();
        var task = Path.Combine(folder, "任务");
        var analysis = await DramaMixProduction.AnalyzeAsync(session, task, _ => { }, CancellationToken.None, new EpisodePlanner());

        await DramaMixProduction.DeletePlanAsync(session, session.Plans.Single(), task, CancellationToken.None);

        // Deleting the only plan resets its slot in PlanIds to Guid.Empty, and the slot itself
        // stays in place.
        Assert.Equal(Guid.Empty, analysis.PlanIds[0]);
        var restored = await DramaMixProduction.RestoreAsync(task);
        Assert.Empty(restored.Plans);
        Assert.Empty(restored.Content.Plans);
        // After restore, the plan is missing from both Plans and Content.Plans, and the analysis
        // state reads 待处理.
        Assert.Equal("待处理", restored.Analyses.Single().State);
    }

    [Fact]
    public async Task AMovedTaskFolderOpensWithItsPlansAndAnalyses()
    {
        var session = await EpisodesAsync();
        var task = Path.Combine(folder, "任务");
        await DramaMixProduction.AnalyzeAsync(session, task, _ => { }, CancellationToken.None, new EpisodePlanner());
        var moved = Path.Combine(folder, "搬走的任务");
        // The whole task folder moves, so restore can only find its files relative to the new
        // path.
        Directory.Move(task, moved);

        var restored = await DramaMixProduction.RestoreAsync(moved);

        Assert.Equal(new[] { "你终于来了。", "我等了很久。", "为什么不早说？", "现在说还不晚。" }, restored.Plans.Single().Picks.Select(pick => pick.Text));
        Assert.Equal("已完成", restored.Analyses.Single().Stages.First().State);
    }

    [Fact]
    public async Task AMovedContentExtractTaskOpensWithItsSentencesAndPlan()
    {
        var session = new ContentExtractSession();
        var task = Path.Combine(folder, "内容提炼");
        await ContentExtractProduction.ImportAsync(session, [await ClipAsync("讲座.mp4")], task, _ => { }, CancellationToken.None);
        var source = Assert.Single(session.Sources);
        await ContentExtractProduction.ImportSubtitlesAsync(session, source.Id, Cues("先说结论。", "再讲原因。"), task, CancellationToken.None);
        // The manual plan puts the second sentence before the first.
        await ContentExtractProduction.CreateManualPlanAsync(session, "结论在后", [source.Sentences[1].Id, source.Sentences[0].Id], task, CancellationToken.None);
        var moved = Path.Combine(folder, "搬走的内容提炼");
        Directory.Move(task, moved);

        var restored = await ContentExtractProduction.RestoreAsync(moved);

        // EditedText holds the imported cue text when nothing has been edited.
        Assert.Equal(new[] { "先说结论。", "再讲原因。" }, restored.Sources.Single().Sentences.Select(sentence => sentence.EditedText));
        Assert.Equal(new[] { "再讲原因。", "先说结论。" }, restored.Plans.Single().Picks.Select(pick => pick.Text));
    }

    [Fact]
    public async Task EpisodeUsedByAnAnalysisIsNotRemoved()
    {
        var session = await EpisodesAsync();
        var task = Path.Combine(folder, "任务");
        await DramaMixProduction.AnalyzeAsync(session, task, _ => { }, CancellationToken.None, new EpisodePlanner());
        await DramaMixProduction.DeletePlanAsync(session, session.Plans.Single(), task, CancellationToken.None);

        // The analysis still refers to the episode after its plan is deleted, so removal throws an
        // IOException whose message contains 分析引用.
        var error = await Assert.ThrowsAsync<IOException>(() => DramaMixProduction.RemoveEpisodeAsync(session, session.Episodes[0].Id, task, CancellationToken.None));
        Assert.Contains("分析引用", error.Message);

        // A reload from disk shows that both episodes are still saved.
        Assert.Equal(2, (await DramaMixSession.LoadAsync(task)).Episodes.Count);
    }

    [Fact]
    public async Task ContentExtractPlanKeepsTheChosenSentencesInTheChosenOrder()
    {
        var session = new ContentExtractSession();
        session.Options.Output.OutputFolder = Path.Combine(folder, "成品");
        session.Options.Output.Subtitles = false;
        var task = Path.Combine(folder, "内容提炼");
        await ContentExtractProduction.ImportAsync(session, [await ClipAsync("讲座.mp4")], task, _ => { }, CancellationToken.None);
        var source = Assert.Single(session.Sources);
        await ContentExtractProduction.ImportSubtitlesAsync(session, source.Id, Cues("先说结论。", "再讲原因。"), task, CancellationToken.None);

        var plan = await ContentExtractProduction.CreateManualPlanAsync(session, "结论在后", [source.Sentences[1].Id, source.Sentences[0].Id], task, CancellationToken.None);
        await ContentExtractProduction.PrepareAsync(session, [plan.Id], task, _ => { }, CancellationToken.None);
        await ContentExtractProduction.RunAsync(session, [plan.Id], task, _ => { }, CancellationToken.None);

        Assert.Equal(new[] { "再讲原因。", "先说结论。" }, plan.Picks.Select(pick => pick.Text));
        // The reversed picks are laid out back to back: the first at 0 and the second at 0.8, the
        // length of one 0.8 s cue.
        Assert.Equal(new[] { 0, .8 }, plan.Picks.Select(pick => Math.Round(pick.At, 3)));
        Assert.True(plan.State == "已完成", plan.Error);
        var video = await new Transcoder().ProbeAsync(plan.Video, CancellationToken.None);
        // Two 0.8 s picks make about 1.6 s, allowed 0.2 s either way.
        Assert.InRange(video.Duration, 1.4, 1.8);
    }

    [Fact]
    public async Task StoryCardsRebuildTheTimelineInCardOrder()
    {
        var info = await new Transcoder().ProbeAsync(await ClipAsync("镜头.mp4"), CancellationToken.None);
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), info.Path, info, 0, 0, info.Duration));
        var document = StudioStorage.Document(project, "16:9");

        // The first two cards have no Source and take 1–2 s and 0–1 s; the third takes 0.5–1.5 s
        // of the named file; three one-second cards make 3 s.
        var result = StoryEditing.Build(document, [new StoryCard { Start = 1, End = 2 }, new StoryCard { Start = 0, End = 1 }, new StoryCard { Source = info.Path, Start = .5, End = 1.5 }]);

        // Video clips from every non-audio track, sorted by At, must follow card order, which
        // shows in their Start values 1, 0 and 0.5.
        var clips = result.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips).OrderBy(clip => clip.At).ToArray();
        Assert.Equal(new[] { 1, 0, .5 }, clips.Select(clip => Math.Round(clip.Start, 3)));
        Assert.Equal(3, result.Duration, 3);
    }

    [Fact]
    public async Task InspectionRefusesAnalysisUntilTheEpisodeOrderIsConfirmed()
    {
        var session = new DramaMixSession();
        session.Options.Model = "qwen3.5-plus";
        // A fresh session has no episodes and no confirmed order.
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
        // The stage carries a request, a result and a raw reply, so the index test below can check
        // that none of them end up in the index.
        var analysis = new DramaMixAnalysis { FlowVersion = 2, Fingerprint = new string('a', 64), EvidenceFingerprint = new string('b', 64), Stages = [stage], PlanIds = [Guid.Empty] };

        var index = JsonSerializer.Serialize(analysis, JsonStore.Options);
        // The index written with JsonStore.Options must leave out Request, Result and RawResponse;
        // those are written separately as DramaMixStageDetails.
        Assert.DoesNotContain("\"Request\"", index);
        Assert.DoesNotContain("\"Result\"", index);
        Assert.DoesNotContain("\"RawResponse\"", index);
        var loaded = JsonSerializer.Deserialize<DramaMixAnalysis>(index, JsonStore.Options)!;
        // Serializing, reading back and serializing again must give identical text.
        Assert.Equal(index, JsonSerializer.Serialize(loaded, JsonStore.Options));

        var details = JsonSerializer.Serialize(new DramaMixStageDetails(stage.Request, stage.Result, stage.RawResponse), JsonStore.Options);
        var read = JsonSerializer.Deserialize<DramaMixStageDetails>(details, JsonStore.Options)!;
        Assert.Equal(details, JsonSerializer.Serialize(read, JsonStore.Options));
        // The quote text survives the round trip of the details record.
        Assert.Equal("终于来了", read.Result!.Beats[0].Quotes[0].Quote);
    }
}
