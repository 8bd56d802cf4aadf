/*
 * Covers the studio tools' planning, validation and media checks. Most run on in-memory projects,
 * and a few on ffmpeg-made clips in a per-instance folder that Dispose deletes. Video builds a
 * fixed 1280x720 VideoInfo for any path without touching disk, and Project wraps one such clip in
 * a single fresh track with optional caption cues. Semantic returns a semantic plan that later
 * tests alter one field at a time, to show which rule Validate or CheckAudit enforces.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class StudioToolsTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("studio-tools");

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only the path and length vary. 16 / 9d divides as doubles; 16 / 9 alone would be the integer
    /// 1.
    /// </summary>
    static VideoInfo Video(string path, double seconds) =>
        new(path, 1280, 720, 16 / 9d, 30, 2_000_000, false, "h264", seconds, 1, 1000, 1, false, false) { Kind = MediaKind.Video };

    static CompositionProject Project(double seconds, params (double Start, double End, string Text)[] captions)
    {
        var project = new CompositionProject();
        // Tracks is cleared first, so the project has exactly one track whatever a new
        // CompositionProject starts with.
        project.Tracks.Clear();
        project.Tracks.Add(new CompositionTrack());
        project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(), "/media/source.mp4", Video("/media/source.mp4", seconds), 0, 0, seconds));
        foreach (var caption in captions) project.Captions.Cues.Add(new CaptionCue { Start = caption.Start, End = caption.End, Text = caption.Text });
        return project;
    }

    [Fact]
    public void ShotPlansReachTheTargetFromKeptShotsAndDifferFromEachOther()
    {
        // This shot is not kept, so plans may only use the three kept 4 s shots.
        var dropped = new WorkflowShot { Source = "/media/a.mp4", Start = 12, End = 16, Keep = false };
        var session = new ShotWorkflowSession
        {
            Detected = true, Confirmed = true, Target = 6, Count = 2, Seed = 7,
            Shots = [new() { Source = "/media/a.mp4", Start = 0, End = 4, Keep = true }, new() { Source = "/media/a.mp4", Start = 4, End = 8, Keep = true },
                new() { Source = "/media/a.mp4", Start = 8, End = 12, Keep = true }, dropped]
        };
        var plans = ShotWorkflow.Plan(session);
        Assert.Equal(2, plans.Count);
        // 6 s cannot be made from whole 4 s shots, so every plan has to trim at least one shot.
        // Each sum is checked to two decimals.
        Assert.All(plans, plan => Assert.Equal(6, plan.Sum(shot => shot.Seconds), 2));
        Assert.DoesNotContain(plans.SelectMany(plan => plan), shot => shot.Id == dropped.Id);
        // Plans are compared by shot Ids and end points, so two plans using the same shots with
        // different cuts still count as different.
        Assert.NotEqual(string.Join(';', plans[0].Select(s => $"{s.Id}{s.End}")), string.Join(';', plans[1].Select(s => $"{s.Id}{s.End}")));
    }

    [Fact]
    public void ShotPlanningNeedsAConfirmedDetection()
    {
        var session = new ShotWorkflowSession { Detected = true, Confirmed = false, Shots = [new() { Source = "/media/a.mp4", Start = 0, End = 40, Keep = true }] };
        // Detected alone is not enough: without Confirmed, Plan throws IOException.
        Assert.Throws<IOException>(() => ShotWorkflow.Plan(session));
    }

    SemanticProject Semantic()
    {
        // A 60 s original. Supplement is the text that "provided" evidence has to come from.
        var project = new SemanticProject { Original = Project(60), Folder = folder, Supplement = "官方公告写明活动延期到五月。" };
        // The source parts cover 10 + 10 + 7 = 27 s, out of source order (30, 5, 45). The
        // additions add 6 + 6 + 5 = 17 s.
        project.Plan = new SemanticPlan
        {
            CoreViewpoint = "延期是为了更稳妥",
            Parts =
            [
                new() { Role = "result", Kind = "source", Start = 30, End = 40, Title = "结果", Narration = "先看结果为什么会这样" },
                new() { Role = "logic1", Kind = "source", Start = 5, End = 15, Title = "第一点", Narration = "第一层原因在这里" },
                new() { Role = "logic2", Kind = "addition", Seconds = 6, Title = "补充", Narration = "我的理解是节奏放缓", EvidenceKind = "reasoning", Evidence = "根据前后两段的推理" },
                new() { Role = "logic3", Kind = "source", Start = 45, End = 52, Title = "第三点", Narration = "第三层原因也很关键" },
                new() { Role = "cause", Kind = "addition", Seconds = 6, Title = "起因", Narration = "公告写明活动延期", EvidenceKind = "provided", Evidence = "活动延期到五月" },
                new() { Role = "conclusion", Kind = "addition", Seconds = 5, Title = "结论", Narration = "可以推测更稳妥", EvidenceKind = "reasoning", Evidence = "综合以上推理" }
            ]
        };
        return project;
    }

    [Fact]
    public void SemanticPlanPassesWhenItReordersCutsAndAddsEnough()
    {
        var project = Semantic();
        project.Validate(true);
        // Removed ratio is 1 − 27/60 = 0.55. Added ratio is 17/44, where 44 = 27 kept + 17 added
        // seconds.
        Assert.Equal(1 - 27 / 60d, project.RemovedRatio, 6);
        Assert.Equal(17 / 44d, project.AddedRatio, 6);
    }

    [Fact]
    public void SemanticPlanIsRefusedWhenQuotesKeepTheirOrder()
    {
        var project = Semantic();
        (project.Plan!.Parts[0].Start, project.Plan.Parts[0].End) = (0, 4);
        Assert.Throws<ArgumentException>(() => project.Validate(true));
    }

    [Fact]
    public void ProvidedEvidenceMustComeFromTheSupplement()
    {
        var project = Semantic();
        // 活动取消 does not appear in the supplement, unlike the original 活动延期到五月.
        project.Plan!.Parts[4].Evidence = "活动取消";
        Assert.Throws<ArgumentException>(() => project.Validate(true));
    }

    [Fact]
    public void AuditMustSupportEveryAddedPart()
    {
        var project = Semantic();
        var additions = project.Plan!.Parts.Where(p => p.Kind == "addition").ToList();
        // One assessment for each addition, all supported, so the first CheckAudit passes.
        project.Audit = new SemanticAudit { CoreExpressionChanged = true, Additions = [.. additions.Select(p => new SemanticAssessment { PartId = p.Id, NewReasoning = true, Supported = true })] };
        project.CheckAudit();
        // Marking the second addition unsupported makes CheckAudit throw IOException.
        project.Audit.Additions[1].Supported = false;
        Assert.Throws<IOException>(() => project.CheckAudit());
    }

    [Fact]
    public async Task SemanticTaskLoadsWithTheFolderItIsIn()
    {
        var project = Semantic();
        // SaveAsync writes project.FileName, which is then moved to a new folder.
        await project.SaveAsync();
        var moved = Directory.CreateDirectory(Path.Combine(folder, "移动后")).FullName;
        File.Move(project.FileName, Path.Combine(moved, "语义改编任务.json"));
        var loaded = await SemanticProject.LoadAsync(Path.Combine(moved, "语义改编任务.json"), CancellationToken.None);
        // The loaded Folder is where the file now lies, and the part Ids survive the round trip.
        Assert.Equal(moved, loaded.Folder);
        Assert.Equal(project.Plan!.Parts.Select(p => p.Id), loaded.Plan!.Parts.Select(p => p.Id));
    }

    [Fact]
    public void SemanticTrimSuggestionsLastWhileTheirSentenceIsUnchanged()
    {
        var project = Project(10, (1, 3, "这个方法很好用"), (4, 6, "这个方法真的很好用"));
        // The suggestion records its sentence's text and times; it applies only while a caption at
        // 4–6 still reads the same.
        var options = new SpeechTrimOptions { Semantic = [new() { Start = 4, End = 6, Text = "这个方法真的很好用", Reason = "重复第一句" }] };
        var candidate = Assert.Single(SemanticTrimming.Candidates(project, options));
        Assert.Equal((4d, 6d), (candidate.Start, candidate.End));
        // Same times, new text: the suggestion no longer applies.
        project.Captions.Cues[1].Text = "换一种方法试试";
        Assert.Empty(SemanticTrimming.Candidates(project, options));
    }

    [Fact]
    public async Task SemanticTrimAnalysisReusesSuggestionsForUnchangedCaptions()
    {
        var project = Project(10, (1, 3, "第一句"), (4, 6, "第二句"));
        var options = new SpeechTrimOptions();
        // A pending call recorded for these captions must not be sent again without a retry.
        var sentences = CaptionTiming.Project(project).OrderBy(c => c.Start).Select((c, i) => new { Id = i + 1, c.Start, c.End, Text = c.Cue.Text.Trim() }).ToArray();
        await Assert.ThrowsAsync<IOException>(async () =>
        {
            var hash = DubbingProject.Hash(JsonSerializer.Serialize(sentences, JsonStore.Options));
            // The state folder name is the hash's first 24 characters plus "_0", under 语义重复 in the
            // task folder.
            var state = Path.Combine(folder, "语义重复", hash[..24] + "_0");
            Directory.CreateDirectory(state);
            // Pending true makes AnalyzeAsync throw IOException.
            await File.WriteAllTextAsync(Path.Combine(state, "状态.json"), "{\"Pending\":true,\"Hash\":\"\"}");
            await SemanticTrimming.AnalyzeAsync(project, options, folder, CancellationToken.None);
        });
        // After the refusal, options.Semantic is still empty.
        Assert.Empty(options.Semantic);
    }

    [Fact]
    public void AdvancedTaskRefusesABoxOutsideTheFrameAndAZoomOutOfRange()
    {
        // The box fits when x + width and y + height stay within 1; .65 + .35 = 1 at full width.
        var task = new AdvancedTask { Original = Project(5), Entry = AdvancedEntry.SubtitleRemoval, Folder = "/tmp/task", Box = [0, .65, 1, .35] };
        task.Validate();
        // Fails because .5 + .6 = 1.1 runs past the right edge.
        task.Box = [.5, .65, .6, .35];
        Assert.Throws<ArgumentException>(() => task.Validate());
        task.Box = null;
        // With no box set, a Zoom of 3.5 is out of range and throws as well.
        task.Zoom = 3.5;
        Assert.Throws<ArgumentException>(() => task.Validate());
    }

    [Fact]
    public async Task MaterialScanChecksReadableFilesAndDropsUnreadableOnes()
    {
        var video = await TestMedia.VideoAsync(folder, "clip.mp4", 2);
        var broken = Path.Combine(folder, "broken.mp4");
        // Text in an .mp4 file. Its VideoInfo below comes from Video(), so only reading the file
        // can reveal it is not a video.
        await File.WriteAllTextAsync(broken, "not a video");
        var session = new MaterialSelectionSession
        {
            Items = [new() { Info = video }, new() { Info = Video(broken, 2) }]
        };
        await MaterialSelection.ScanAsync(session, folder, _ => { }, CancellationToken.None);
        // The scan completes but does not set Confirmed.
        Assert.True(session.Complete);
        Assert.False(session.Confirmed);
        Assert.Equal("已检查", session.Items[0].State);
        Assert.Equal(await ProjectTransport.HashAsync(video.Path, CancellationToken.None), session.Items[0].Hash);
        Assert.Equal("未完成", session.Items[1].State);
        // The unreadable item is left 未完成 and is no longer kept.
        Assert.False(session.Items[1].Keep);
    }

    [Fact]
    public async Task HighlightsPickTheWindowsWithHookWordsAndExtractThemWithTheirCaptions()
    {
        var video = await TestMedia.VideoAsync(folder, "访谈.mp4", 40);
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, video.Duration));
        project.Captions.Cues = [new CaptionCue { Start = 2, End = 4, Text = "今天天气不错" }, new CaptionCue { Start = 12, End = 14, Text = "没想到结果竟然是这样！" },
            new CaptionCue { Start = 30, End = 32, Text = "真相到底是什么？" }];
        var document = StudioStorage.Document(project, "16:9");
        // As the dialog's "寻找候选片段" reads 10 s pieces and two candidates.
        var options = new HighlightOptions { Seconds = 10, Count = 2 };
        var analysis = await HighlightTools.AnalyzeAsync(document, options, Path.Combine(folder, "精彩片段"), _ => { }, CancellationToken.None);
        // Each piece opens a second before its hook line; the plain line loses.
        Assert.Equal(new[] { (11d, 21d), (29d, 39d) }, analysis.Candidates.Select(c => (c.Start, c.End)));
        Assert.Equal("没想到结果竟然是这样！", analysis.Candidates[0].Summary);

        // The first candidate becomes a 10 s project playing source 11–21. Its caption moves by
        // −11, from 12–14 to 1–3.
        var piece = HighlightTools.Extract(document.Project, analysis, analysis.Candidates[0]);
        var clip = Assert.Single(piece.Clips);
        Assert.Equal((10d, 11d, 21d), (piece.Duration, clip.Start, clip.End));
        var cue = Assert.Single(CaptionTiming.Project(piece));
        Assert.Equal(("没想到结果竟然是这样！", 1d, 3d), (cue.Cue.Text, cue.Start, cue.End));
    }

    [Fact]
    public async Task MaterialRightsCoverEachSourceAndKeepAStoredCopyOfTheProof()
    {
        var own = await TestMedia.VideoAsync(folder, "自拍.mp4", 2);
        var licensed = await TestMedia.VideoAsync(folder, "授权.mp4", 2, 660);
        var project = new CompositionProject();
        project.Tracks[0].Clips.AddRange([TestMedia.Clip(own, 0, 0, 2), TestMedia.Clip(licensed, 2, 0, 2)]);
        // Neither source has a rights entry yet, so two are reported missing.
        Assert.Equal(2, (await MaterialRights.MissingAsync(project, CancellationToken.None)).Count);
        var proof = Path.Combine(folder, "授权书.txt");
        await File.WriteAllTextAsync(proof, "授权某某在短视频平台使用本片，期限一年。");
        var evidence = Path.Combine(folder, "授权证明");
        // As the dialog's "保存并应用" registers each source, proofs into the task's 授权证明 folder.
        await MaterialRights.RegisterAsync(project, own.Path, "自有拍摄", "本人", "短视频发布", "", evidence, CancellationToken.None);
        // Own footage is registered with an empty proof path. The licensed source's proof file is
        // copied into the evidence folder.
        await MaterialRights.RegisterAsync(project, licensed.Path, "已获授权", "某某影视", "短视频平台，一年", proof, evidence, CancellationToken.None);

        Assert.Empty(await MaterialRights.MissingAsync(project, CancellationToken.None));
        var right = project.Rights.Single(r => r.Source == licensed.Path);
        // The stored copy lives in the evidence folder, not at the proof's original path.
        Assert.Equal(Path.GetDirectoryName(right.Evidence), evidence);
        Assert.Equal(await File.ReadAllTextAsync(proof), await File.ReadAllTextAsync(right.Evidence));
        // A stored proof that no longer matches its hash leaves the licensed source unproven.
        await File.AppendAllTextAsync(right.Evidence, "（已改）");
        // The message names the source by its file name only.
        Assert.Equal(["授权.mp4：缺少有效的授权或公版证明"], await MaterialRights.MissingAsync(project, CancellationToken.None));
    }

    [Fact]
    public async Task AProofCopyCutShortIsReplacedWhenTheSourceIsRegisteredAgain()
    {
        var licensed = await TestMedia.VideoAsync(folder, "授权.mp4", 2);
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(TestMedia.Clip(licensed, 0, 0, 2));
        var proof = Path.Combine(folder, "授权书.txt");
        await File.WriteAllTextAsync(proof, "授权某某在短视频平台使用本片，期限一年。");
        var evidence = Path.Combine(folder, "授权证明");
        await MaterialRights.RegisterAsync(project, licensed.Path, "已获授权", "某某影视", "短视频平台，一年", proof, evidence, CancellationToken.None);
        var stored = project.Rights.Single().Evidence;
        // What a copy stopped halfway leaves under the proof's hash name.
        await File.WriteAllTextAsync(stored, "授权某某");

        // With the short copy in place, the first re-registration throws IOException. The next
        // call succeeds, and the stored copy matches the proof again.
        await Assert.ThrowsAsync<IOException>(() => MaterialRights.RegisterAsync(project, licensed.Path, "已获授权", "某某影视", "短视频平台，一年", proof, evidence, CancellationToken.None));
        await MaterialRights.RegisterAsync(project, licensed.Path, "已获授权", "某某影视", "短视频平台，一年", proof, evidence, CancellationToken.None);

        Assert.Empty(await MaterialRights.MissingAsync(project, CancellationToken.None));
        Assert.Equal(await File.ReadAllTextAsync(proof), await File.ReadAllTextAsync(stored));
    }

    [Fact]
    public async Task ReviewNotesFollowThePictureThroughACutAndListInTheReport()
    {
        var video = await TestMedia.VideoAsync(folder, "样片.mp4", 10);
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, 10));
        // As "添加当前" adds notes at the cursor.
        project.Reviews.Add(ReviewNotes.At(project, 7, "这里画面偏暗", "审片"));
        // The blank author is stored as 用户, which is how the note is found below.
        project.Reviews.Add(ReviewNotes.At(project, 3, "<这句删掉>", " "));
        // Cutting 2–4 s (CaptionCut.Remove calls ReviewNotes.Cut) moves the later note with its picture and flags the one cut away.
        var cut = CaptionCut.Remove(project, [new CaptionCut.Window(2, 4)]).Project;

        var kept = cut.Reviews.Single(n => n.Text == "这里画面偏暗");
        // The note at 7 s lies after the 2–4 s cut, so it moves to 5 s while its SourceTime stays
        // 7.
        Assert.Equal((5d, 7d, false), (kept.Anchor.Time, kept.Anchor.SourceTime, kept.OriginalRemoved));
        var removed = cut.Reviews.Single(n => n.Author == "用户");
        // The note at 3 s was inside the cut. It moves to the cut point at 2 s and is flagged
        // OriginalRemoved.
        Assert.Equal((2d, true), (removed.Anchor.Time, removed.OriginalRemoved));
        var report = ReviewNotes.Report(cut);
        // Note text is HTML-encoded in the report, and the removed note's status adds 原位置已移除.
        Assert.Contains($"<td>00:00:02.000</td><td>{System.Net.WebUtility.HtmlEncode("待处理 · 原位置已移除")}</td><td>&lt;这句删掉&gt;</td><td>用户</td>", report);
        Assert.Contains("<td>00:00:05.000</td><td>待处理</td><td>这里画面偏暗</td><td>审片</td>", report);
        // Rows follow timeline order: 2 s comes before 5 s.
        Assert.True(report.IndexOf("00:00:02.000") < report.IndexOf("00:00:05.000"));
    }
}
