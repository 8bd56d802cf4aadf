/*
 * Exercises the short-drama task and people-workbench flows end to end against real media that
 * ffmpeg generates in a per-test temporary folder. Helpers build four-second episodes whose
 * picture changes at 2 s, wrap them in a task with imported sources, or set up a workbench session
 * whose storage roots point under that folder. Private fakes replace the cloud analysis and speech
 * recognition services, so the tests can check prompts, frame counts and how many calls were made.
 * Static roots and credential files are redirected for a test and restored in Dispose or in
 * finally blocks, so later tests do not inherit another test's paths.
 */
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// xUnit builds a new instance for each test method and calls Dispose after it, so every test gets
/// its own root folder and its own restore of static state.
/// </summary>
public sealed class V4ShortDramaTests : IDisposable
{
    /// <summary>
    /// A GUID in "N" format (32 hex digits, no hyphens) keeps concurrent or repeated runs from
    /// sharing files; the folder is only created by the helpers or tests that need it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "V4ShortDramaTests_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Captured at construction so Dispose can put V4Session.Root back after WorkbenchAsync or a
    /// test points it under root.
    /// </summary>
    private readonly string v4Root = V4Session.Root;

    public void Dispose()
    {
        // The static roots are reset before the folder is deleted, because other tests in the same
        // process read them.
        V4Session.Root = v4Root;
        StudioStorage.TestRoot = null;
        // The recursive delete removes generated episodes, tasks, exports and reports; tests that
        // never create the folder, such as the validation ones, skip it.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void PresetsPassValidationAndLeaveFlipAndStickerAsChosen()
    {
        // Flip and sticker are set before any preset is applied, and the sticker text is non-blank
        // so Validate accepts it (a blank text is refused in the next test).
        var options = new V4ShortDramaDedupOptions { Mirrored = true, StickerEnabled = true, StickerText = "剧情观察" };
        // The same options object passes through every preset in turn, so each ApplyPreset starts
        // from the previous preset's values and Validate must still accept the result.
        foreach (string preset in V4ShortDramaDedup.Presets)
        {
            V4ShortDramaDedup.ApplyPreset(options, preset);
            V4ShortDramaDedup.Validate(options);
            Assert.Equal(preset, options.Preset);
            // Only the "off" preset leaves the options disabled.
            Assert.Equal(preset != "off", options.Enabled);
            Assert.True(options.Mirrored && options.StickerEnabled);
        }
        // An unknown preset name is an ArgumentException, unlike Validate's range failures, which
        // are IOException.
        Assert.Throws<ArgumentException>(() => V4ShortDramaDedup.ApplyPreset(options, "maximum"));
    }

    [Fact]
    public void ValidationRefusesValuesOutsideTheDialogRanges()
    {
        // A contrast of 1.4 is outside the accepted range.
        Assert.Throws<IOException>(() => V4ShortDramaDedup.Validate(new V4ShortDramaDedupOptions { Contrast = 1.4 }));
        // With the sticker enabled, whitespace-only text counts as missing.
        Assert.Throws<IOException>(() => V4ShortDramaDedup.Validate(new V4ShortDramaDedupOptions { StickerEnabled = true, StickerText = " " }));
        // A prepared sticker path is refused here; root was never created in this test, so the
        // file cannot exist.
        Assert.Throws<IOException>(() => V4ShortDramaDedup.Validate(new V4ShortDramaDedupOptions { StickerPreparedPath = Path.Combine(root, "a.png") }));
    }

    [Fact]
    public async Task SavedTaskLoadsBackAndAStaleCopyCannotOverwriteIt()
    {
        V4ShortDramaSession session = await V4ShortDramaProduction.CreateAsync(root);
        session.Name = "第一部 · 混剪";
        session.TargetSeconds = 45;
        session.Requirements = "保留完整对白";
        session.Analysis.Warnings.Add("需回看第二集");
        V4ShortDramaDedup.ApplyPreset(session.Dedup, "strong");
        // Saving writes the task file that LoadAsync reads back through session.FileName.
        await session.SaveAsync();

        V4ShortDramaSession loaded = await V4ShortDramaProduction.LoadAsync(session.FileName);
        Assert.Equal(session.Id, loaded.Id);
        Assert.Equal(session.Folder, loaded.Folder);
        Assert.Equal(("第一部 · 混剪", 45d, "保留完整对白", "strong"), (loaded.Name, loaded.TargetSeconds, loaded.Requirements, loaded.Dedup.Preset));
        Assert.Equal(new[] { "需回看第二集" }, loaded.Analysis.Warnings);
        // Equal PersistedHash values show that loading records the hash of the file as it is on
        // disk, which the conflict check relies on.
        Assert.Equal(session.PersistedHash, loaded.PersistedHash);

        // Saving the loaded copy changes the file, while the first session still holds the hash it
        // saved with.
        loaded.Notice = "另一窗口的修改";
        await loaded.SaveAsync();
        // The stale session's save is refused with IOException instead of overwriting the newer
        // file.
        await Assert.ThrowsAsync<IOException>(() => session.SaveAsync());
    }

    /// <summary>An episode of 4 s whose picture changes at 2 s from testsrc2 to another test picture, with a tone throughout.</summary>
    private async Task<string> EpisodeAsync(string name, string picture, int tone)
    {
        // Created here because the helper may run before anything else has made root.
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, name);
        // Two 2 s lavfi pictures at 25 fps (50 frames each) are concatenated into a 4 s video
        // track. A 4 s sine tone is mapped as audio, -shortest trims the file to the shorter
        // stream, and yuv420p keeps the H.264 output widely decodable.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y",
            "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=2",
            "-f", "lavfi", "-i", $"{picture}=size=320x240:rate=25:duration=2",
            "-f", "lavfi", "-i", $"sine=frequency={tone}:sample_rate=48000:duration=4",
            "-filter_complex", "[0:v][1:v]concat=n=2:v=1:a=0[v]", "-map", "[v]", "-map", "2:a",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        return path;
    }

    /// <summary>A task made as the short-drama window makes it, with the given episodes imported.</summary>
    private async Task<V4ShortDramaSession> TaskAsync(params string[] episodes)
    {
        V4ShortDramaSession session = await V4ShortDramaProduction.CreateAsync(root);
        // The output directory is under root, so exports are deleted with it in Dispose.
        session.OutputDirectory = Path.Combine(root, "成片");
        // Progress is ignored, and the token never cancels.
        await V4ShortDramaProduction.ImportAsync(session, episodes, _ => { }, CancellationToken.None);
        return session;
    }

    [Fact]
    public async Task EpisodesCutAtTheirScenesBecomeAReviewedExportThatTheCheckComparesWithThem()
    {
        // Each episode gets a different second picture and tone, so the two sources do not have
        // the same content.
        V4ShortDramaSession session = await TaskAsync(await EpisodeAsync("第1集.mp4", "smptebars", 440), await EpisodeAsync("第2集.mp4", "rgbtestsrc", 330));
        foreach (V4ShortDramaSource source in session.Sources)
            await V4ShortDramaProduction.DetectScenesAsync(session, source.Id, _ => { }, CancellationToken.None);

        // Sources are numbered 1 and 2 in import order.
        Assert.Equal([1, 2], session.Sources.Select(source => source.Number));
        // Groups the shots by episode, sorted by start time, so the shot indexes below refer to
        // the first and second halves of each episode.
        V4ShortDramaShot[][] episodes = session.Sources.Select(source => session.Shots.Where(shot => shot.SourceId == source.Id).OrderBy(shot => shot.Start).ToArray()).ToArray();
        Assert.All(episodes, shots =>
        {
            // Each 4 s episode is split into two shots at the 2 s concat point, with 0.1 s of
            // tolerance for detection.
            Assert.Equal(2, shots.Length);
            Assert.InRange(shots[0].End, 1.9, 2.1);
            Assert.All(shots, shot => Assert.Equal("scene", shot.Origin));
        });
        // Ticked in another order, the plan still follows the episodes and their time.
        episodes[1][0].Selected = true;
        episodes[0][1].Selected = true;
        V4ShortDramaProduction.UseSelected(session);
        Assert.Equal([episodes[0][1].Id, episodes[1][0].Id], session.Plan);
        V4ShortDramaDedup.ApplyPreset(session.Dedup, "strong");
        await session.SaveAsync();

        // The preview renders the plan of two 2 s shots, so its duration is about 4 s.
        string preview = await V4ShortDramaProduction.PreviewAsync(session, _ => { }, CancellationToken.None);
        VideoInfo previewInfo = await new Transcoder().ProbeAsync(preview, CancellationToken.None);
        // The preview is 480x360 with one audio track, while the episodes are 320x240.
        Assert.Equal((480, 360, 1), (previewInfo.Width, previewInfo.Height, previewInfo.AudioTracks));
        Assert.InRange(previewInfo.Duration, 3.8, 4.2);
        // Export is refused until the review is confirmed.
        await Assert.ThrowsAsync<IOException>(() => V4ShortDramaProduction.ExportAsync(session, _ => { }, CancellationToken.None));
        // Confirmation is saved before export so the stored task matches the reviewed state.
        V4ShortDramaProduction.ConfirmReview(session);
        await session.SaveAsync();
        string export = await V4ShortDramaProduction.ExportAsync(session, _ => { }, CancellationToken.None);

        VideoInfo exported = await new Transcoder().ProbeAsync(export, CancellationToken.None);
        // The export keeps 320x240 but runs at 30 fps, although the episodes are 25 fps; fps is
        // rounded to two decimals for the comparison.
        Assert.Equal((320, 240, 30d, 1), (exported.Width, exported.Height, Math.Round(exported.Fps, 2), exported.AudioTracks));
        Assert.InRange(exported.Duration, 3.8, 4.2);
        // Compared as full paths, so the assertion does not depend on how the output directory is
        // written.
        Assert.Equal(Path.GetFullPath(session.OutputDirectory), Path.GetDirectoryName(export));
        V4ShortDramaDedupReport report = await V4ShortDramaDedup.CheckAsync(session, export, _ => { }, CancellationToken.None);
        // The checked file's hash matches the ExportHash recorded by ExportAsync, the file is not
        // treated as a preview, and there is one source hash per episode.
        Assert.Equal((session.ExportHash, false, 2), (report.CandidateHash, report.IsPreview, report.SourceHashes.Count));
        // The full plan is 4 s to one decimal place, and the whole plan was compared.
        Assert.Equal(4, report.FullPlanSeconds, 1);
        Assert.Equal(report.FullPlanSeconds, report.ComparedSeconds, 1);
        // The check writes its report to disk as well as returning it.
        Assert.True(File.Exists(report.FilePath));
        // The untreated render of the same plan is closer to the episodes than the treated export.
        Assert.True(report.BeforeVideoScore > report.AfterVideoScore, report.Summary);
    }

    /// <summary>Answers like Volcengine Ark with the shots it was told to recommend, and keeps each request.</summary>
    private sealed class RecordingAnalysis(params Guid[] answer) : IV4ShortDramaAnalysisService
    {
        /// <summary>
        /// The frame count keeps only paths that exist, so the test sees frames that were actually
        /// extracted rather than just listed.
        /// </summary>
        internal List<(string Model, string Prompt, int Frames)> Calls { get; } = [];

        public Task<string> AnalyzeAsync(string model, string prompt, IReadOnlyList<string> frames, CancellationToken token)
        {
            Calls.Add((model, prompt, frames.Count(File.Exists)));
            // The inner content carries the summary, the recommended shot ids as strings and one
            // warning, which the session later stores.
            string content = JsonSerializer.Serialize(new { summary = "按剧情顺序保留转折。", recommendedShotIds = answer.Select(id => id.ToString()), warnings = new[] { "请回看转折的结尾" } });
            // Wraps the content in a chat-completion envelope, under choices[0].message.content;
            // the envelope id is what the session stores as its RequestId.
            return Task.FromResult(JsonSerializer.Serialize(new { id = "chat-standin-1", choices = new[] { new { message = new { role = "assistant", content } } } }));
        }
    }

    [Fact]
    public async Task ANewTasksRecommendationGoesToVolcArkAndIsAdoptedAsThePlan()
    {
        V4ShortDramaSession session = await TaskAsync(await EpisodeAsync("第1集.mp4", "smptebars", 440));
        Guid source = session.Sources.Single().Id;
        // Two manual shots, one in each half of the episode, both selected; the task is saved
        // before analysis.
        V4ShortDramaShot opening = V4ShortDramaProduction.AddShot(session, source, 0, 1.5, "开场");
        V4ShortDramaShot turn = V4ShortDramaProduction.AddShot(session, source, 2, 3.5, "转折");
        opening.Selected = turn.Selected = true;
        await session.SaveAsync();
        // The fake recommends only the turn shot, so adopting the answer must drop the opening
        // even though it is selected.
        var service = new RecordingAnalysis(turn.Id);

        // Passing the fake as the last argument replaces the default service.
        await V4ShortDramaCloud.AnalyzeAsync(session, _ => { }, CancellationToken.None, service);

        var call = Assert.Single(service.Calls);
        // Without dialogue each shot goes with its middle frame.
        Assert.Equal(("doubao-seed-2-1-pro-260915", 2), (call.Model, call.Frames));
        // The prompt names each shot by id, so the answer can refer back to shots.
        Assert.Contains(opening.Id.ToString(), call.Prompt);
        // Both the state and the RequestId come from the answer that was received.
        Assert.Equal(("已完成", "chat-standin-1"), (session.Analysis.State, session.Analysis.RequestId));
        Assert.Equal([turn.Id], session.Analysis.RecommendedShotIds);
        Assert.Contains("请回看转折的结尾", session.Analysis.Warnings);
        // The recommendation replaces the plan, leaving only the turn shot.
        V4ShortDramaProduction.ApplyRecommendation(session);
        Assert.Equal([turn.Id], session.Plan);
        // The same shots and requirements reuse the saved answer instead of asking again.
        await V4ShortDramaCloud.AnalyzeAsync(session, _ => { }, CancellationToken.None, service);
        Assert.Single(service.Calls);
    }

    [Fact]
    public async Task ATaskWithoutTheVolcengineProviderSubmitsNoAnalysis()
    {
        V4ShortDramaSession session = await TaskAsync(await EpisodeAsync("第1集.mp4", "smptebars", 440));
        // Clearing the provider must stop analysis before any request is written.
        session.SpeechProvider = null;
        V4ShortDramaProduction.AddShot(session, session.Sources.Single().Id, 0, 1.5, "开场").Selected = true;
        await session.SaveAsync();

        // ThrowsAnyAsync also accepts types derived from IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => V4ShortDramaCloud.AnalyzeAsync(session, _ => { }, CancellationToken.None));

        Assert.Equal("未提交", session.Analysis.State);
        // Checks the folder first, because Directory.GetFiles throws when a directory is missing.
        Assert.Empty(Directory.Exists(Path.Combine(session.Folder, "云端分析")) ? Directory.GetFiles(Path.Combine(session.Folder, "云端分析"), "请求_*.json") : []);
    }

    [Fact]
    public async Task ImportRefusesAFileWithoutPicture()
    {
        Directory.CreateDirectory(root);
        // A 2 s audio-only WAV file has no picture to import.
        VideoInfo tone = await TestMedia.ToneAsync(root, "对白.wav", 2);
        V4ShortDramaSession session = await V4ShortDramaProduction.CreateAsync(root);

        await Assert.ThrowsAsync<IOException>(() => V4ShortDramaProduction.ImportAsync(session, [tone.Path], _ => { }, CancellationToken.None));

        // The failed import leaves no partial source behind.
        Assert.Empty(session.Sources);
    }

    [Fact]
    public async Task DetectingAgainKeepsManualShotsAndThePlannedSceneShot()
    {
        V4ShortDramaSession session = await TaskAsync(await EpisodeAsync("第1集.mp4", "smptebars", 440));
        Guid source = session.Sources.Single().Id;
        await V4ShortDramaProduction.DetectScenesAsync(session, source, _ => { }, CancellationToken.None);
        // The last scene shot by start is put in the plan.
        V4ShortDramaShot planned = session.Shots.OrderBy(shot => shot.Start).Last();
        planned.Selected = true;
        V4ShortDramaProduction.UseSelected(session);
        // A manual range overlapping the first scene shot is added before detection runs again.
        V4ShortDramaShot manual = V4ShortDramaProduction.AddShot(session, source, .5, 1, "手动范围");
        await session.SaveAsync();

        await V4ShortDramaProduction.DetectScenesAsync(session, source, _ => { }, CancellationToken.None);

        // Two scene shots plus the manual one: re-detection neither duplicates shots nor drops the
        // manual shot.
        Assert.Equal(3, session.Shots.Count);
        Assert.Contains(session.Shots, shot => shot.Id == manual.Id);
        // The planned scene shot keeps both its Id and its start (within 0.001 s), so the plan
        // still points at a shot that exists.
        Assert.Single(session.Shots, shot => shot.Origin == "scene" && Math.Abs(shot.Start - planned.Start) < .001 && shot.Id == planned.Id);
    }

    [Fact]
    public async Task AReplacedPreviewCannotBeConfirmed()
    {
        V4ShortDramaSession session = await TaskAsync(await EpisodeAsync("第1集.mp4", "smptebars", 440));
        V4ShortDramaProduction.AddShot(session, session.Sources.Single().Id, 0, 1.5, "开场").Selected = true;
        V4ShortDramaProduction.UseSelected(session);
        await session.SaveAsync();
        string preview = await V4ShortDramaProduction.PreviewAsync(session, _ => { }, CancellationToken.None);
        // Overwriting the rendered preview with the episode file makes its contents differ from
        // what PreviewAsync produced.
        File.Copy(session.Sources.Single().Info.Path, preview, true);

        // ConfirmReview checks the preview file itself, not just that it exists.
        Assert.Throws<IOException>(() => V4ShortDramaProduction.ConfirmReview(session));
        Assert.Equal("", session.ReviewFingerprint);
    }

    [Fact]
    public async Task TheCheckRefusesAnEpisodeAsItsCandidate()
    {
        V4ShortDramaSession session = await TaskAsync(await EpisodeAsync("第1集.mp4", "smptebars", 440));
        V4ShortDramaProduction.AddShot(session, session.Sources.Single().Id, 0, 1.5, "开场").Selected = true;
        V4ShortDramaProduction.UseSelected(session);

        // The check refuses an episode file as its candidate before it creates the check folder.
        await Assert.ThrowsAsync<IOException>(() => V4ShortDramaDedup.CheckAsync(session, session.Sources.Single().Info.Path, _ => { }, CancellationToken.None));
        Assert.False(Directory.Exists(Path.Combine(session.Folder, "检测")));
    }
    [Fact]
    public async Task AFinishedSingleVoiceDubIsTheSoundTheCaptionStepRecognises()
    {
        // This local shadows the field and is restored in finally, so the test does not depend on
        // Dispose alone.
        string v4Root = V4Session.Root;
        Directory.CreateDirectory(root);
        V4Session.Root = Path.Combine(root, "V4");
        StudioStorage.TestRoot = Path.Combine(root, "studio");
        // Credentials go to a file under root, so saving the account does not touch real storage.
        CredentialStore.TestFile = Path.Combine(root, "credentials.json");
        AiAccountSetup.Interactive = false;
        try
        {
            AiAccountSetup.Save(AiService.MiniMax, "sk-minimax-standin-key");
            VideoInfo video = await TestMedia.VideoAsync(root, "原片.mp4", 8);
            V4Session session = await V4Session.ImportAsync(video.Path, CancellationToken.None);
            // The character step is off, so only the voice step changes the result.
            session.EnableCharacter = false;
            session.Script = "今天我们一起看看这部短剧。";
            (session.VoiceId, session.VoiceName, session.VoiceOfficial, session.VoiceSpeed) = ("voice_standin_dub1", "我的声音 · 克隆", true, 1);

            CompositionDocument dubbed = await V4VoiceProduction.RunAsync(session, _ => { }, CancellationToken.None);

            // The picture stays the original's length and the new voice is part of the result.
            Assert.Equal(video.Duration, dubbed.Project.Duration, 1);
            Assert.Contains(dubbed.Library, info => info.Kind == MediaKind.Audio);
            // After dubbing, the session has sound that the caption step accepts for recognition.
            Assert.True(V4Captions.CanRecognize(session));
        }
        finally
        {
            V4Session.Root = v4Root;
            StudioStorage.TestRoot = null;
            CredentialStore.TestFile = null;
        }
    }

    /// <summary>A people-workbench task imported from a 6 s clip, with the swap and voice steps off and its exports under root.</summary>
    private async Task<V4Session> WorkbenchAsync()
    {
        Directory.CreateDirectory(root);
        // These static roots are not restored here; Dispose resets them after each test.
        V4Session.Root = Path.Combine(root, "V4");
        StudioStorage.TestRoot = Path.Combine(root, "studio");
        VideoInfo video = await TestMedia.VideoAsync(root, "原片.mp4", 6);
        V4Session session = await V4Session.ImportAsync(video.Path, CancellationToken.None);
        (session.EnableCharacter, session.EnableVoice, session.ExportDirectory) = (false, false, Path.Combine(root, "成片"));
        await session.SaveAsync();
        return session;
    }

    [Fact]
    public async Task TheWorkbenchsExportStepWithoutSwapOrVoiceRendersTheOriginalWithItsCheckRecord()
    {
        V4Session session = await WorkbenchAsync();
        // The single clip's source path is used later to check the source MD5 in the report.
        string source = session.Original.Project.Clips.Single().Source;

        // Step index 3 is the step that produces the exported file checked below.
        string? output = await new V4Workflow().RunStepAsync(session, 3, _ => { }, CancellationToken.None);

        Assert.Equal("成片.mp4", Path.GetFileName(output));
        VideoInfo exported = await new Transcoder().ProbeAsync(output!, CancellationToken.None);
        Assert.Equal((320, 240, 1), (exported.Width, exported.Height, exported.AudioTracks));
        Assert.InRange(exported.Duration, 5.9, 6.1);
        // The check record sits beside the export, with a suffix added to the full file name, and
        // is read with the program's own JSON options.
        TranscodeReport report = JsonSerializer.Deserialize<TranscodeReport>(await File.ReadAllTextAsync(output + ".校验.json"), JsonStore.Options)!;
        Assert.Equal(await Transcoder.Md5Async(output!, CancellationToken.None), report.OutputMd5);
        // The record's Requested settings equal the plan the export code computes for the session.
        Assert.Equal(V4ExportProduction.Plan(session), report.Requested);
        // Source MD5s are keyed by the source file path.
        Assert.Equal(await Transcoder.Md5Async(source, CancellationToken.None), report.SourceFiles![source]);
        // The session records the export with ProjectTransport.HashAsync, a different hash from
        // the MD5 in the record.
        Assert.Equal(("已完成", output, await ProjectTransport.HashAsync(output!, CancellationToken.None)), (session.State, session.ExportPath, session.ExportHash));
        // Step 3 gets a fingerprint once it completes.
        Assert.NotEqual("", session.WizardFingerprints[3]);
    }

    [Fact]
    public async Task OnlyCaptionsConfirmedAgainstTheCurrentSoundAreAppliedAndExportedAsSrt()
    {
        V4Session session = await WorkbenchAsync();
        // Two cues tied to the original's hash and duration, still unconfirmed.
        session.Captions = new V4CaptionState
        {
            Enabled = true, OriginalHash = session.OriginalHash, Duration = session.Original.Project.Duration,
            Settings = { Cues = [new CaptionCue { Start = .5, End = 2, Text = "你终于回来了" }, new CaptionCue { Start = 2.5, End = 4.25, Text = "这次我不会再走" }] }
        };
        string srt = Path.Combine(root, "字幕.srt");

        // A draft that was never confirmed is neither applied nor written.
        await Assert.ThrowsAsync<IOException>(() => V4Captions.ExportSrtAsync(session, srt, CancellationToken.None));
        Assert.False(File.Exists(srt));

        // Confirmed as the captions dialog confirms them: stamped with the current sound.
        (session.Captions.Confirmed, session.Captions.SourceFingerprint) = (true, V4Captions.Fingerprint(session));
        // Apply only returns the cues after confirmation against the current fingerprint.
        CompositionDocument applied = V4Captions.Apply(session);
        await V4Captions.ExportSrtAsync(session, srt, CancellationToken.None);

        Assert.True(applied.Project.Captions.Visible);
        Assert.Equal(["你终于回来了", "这次我不会再走"], applied.Project.Captions.Cues.Select(cue => cue.Text));
        // The SRT file starts with the UTF-8 byte order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(srt)[..3]);
        // Reading the file back with the program's own parser yields exactly the cue times and
        // texts that were set.
        Assert.Equal([(.5, 2d, "你终于回来了"), (2.5, 4.25, "这次我不会再走")],
            CaptionRenderer.Import(await File.ReadAllTextAsync(srt), double.MaxValue).Select(cue => (cue.Start, cue.End, cue.Text)));
    }

    [Fact]
    public async Task AWatermarkTaskForAnAccountThatIsNotSignedInIsNotPrepared()
    {
        V4Session session = await WorkbenchAsync();

        // The unknown account is refused with UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => V4Watermark.PrepareAsync(session, "user", _ => { }, CancellationToken.None));

        // The failure leaves no task and no working folder behind.
        Assert.Empty(session.WatermarkTasks);
        Assert.False(Directory.Exists(Path.Combine(session.Folder, "去水印")));
    }

    /// <summary>Counts the recognition calls that would each be charged, and fails them.</summary>
    private sealed class CountingRecognizer : ISpeakerRecognizer
    {
        /// <summary>
        /// Counts each call that gets through, then fails it with IOException, so any submission
        /// would show up in Calls.
        /// </summary>
        public int Calls;
        public string AccountHash => new('a', 64);
        public Task<V4RoleVoiceState> RecognizeAsync(string audio, string originalHash, double duration, CancellationToken token)
        {
            Calls++;
            throw new IOException("识别服务不可用");
        }
    }

    [Fact]
    public async Task ARecognitionLeftPendingByAStoppedRunIsMarkedForReviewAndNotSubmittedAgain()
    {
        CredentialStore.TestFile = Path.Combine(root, "credentials.json");
        AiAccountSetup.Interactive = false;
        try
        {
            AiAccountSetup.Save(AiService.MiniMax, "sk-minimax-standin-key");
            V4ShortDramaSession session = await TaskAsync(await EpisodeAsync("第1集.mp4", "smptebars", 440));
            session.SpeechProvider = null;
            V4ShortDramaSource source = session.Sources.Single();
            // As a run killed during the paid call leaves it: pending was saved before the call, no trace id came back.
            (source.SpeechPending, source.SpeechTraceId, source.SpeechState) = (true, "", "提交中");
            await session.SaveAsync();
            var recognizer = new CountingRecognizer();

            // The counting fake is passed in, so any attempt to submit would increase Calls.
            await V4ShortDramaCloud.RecognizeAsync(session, source.Id, _ => { }, CancellationToken.None, recognizer);

            // No new submission is made; the source is marked for review and its pending flag is
            // cleared.
            Assert.Equal(0, recognizer.Calls);
            Assert.Equal(("待核对", false), (source.SpeechState, source.SpeechPending));
        }
        finally { CredentialStore.TestFile = null; }
    }

    /// <summary>Answers like MiniMax with two spoken lines, read by the program's own parser, and counts the calls.</summary>
    private sealed class AnsweringRecognizer : ISpeakerRecognizer
    {
        public int Calls;
        public string AccountHash => new('a', 64);
        public Task<V4RoleVoiceState> RecognizeAsync(string audio, string originalHash, double duration, CancellationToken token)
        {
            Calls++;
            // Two segments from speakers 0 and 1, with a trace id that should reach the reused
            // source.
            string raw = JsonSerializer.Serialize(new { trace_id = "asr-standin-1", segments = new object[] {
                new { text = "你终于回来了", start = .5, end = 1.5, speaker = 0 }, new { text = "这次我不会再走", start = 2, end = 3.5, speaker = 1 } } });
            using JsonDocument document = JsonDocument.Parse(raw);
            return Task.FromResult(V4RoleVoices.ParseRecognition(document.RootElement, originalHash, duration));
        }
    }

    [Fact]
    public async Task AFreshRecognitionIsReusedByAnotherTaskOfTheSameOriginalWithoutAnotherCall()
    {
        string shared = V4ShortDramaProduction.Root;
        // The shared folder where recognitions are cached is moved under root and restored in
        // finally.
        V4ShortDramaProduction.Root = Path.Combine(root, "共享");
        CredentialStore.TestFile = Path.Combine(root, "credentials.json");
        AiAccountSetup.Interactive = false;
        try
        {
            AiAccountSetup.Save(AiService.MiniMax, "sk-minimax-standin-key");
            string episode = await EpisodeAsync("第1集.mp4", "smptebars", 440);
            // Both tasks import the same episode file, so they share one original.
            V4ShortDramaSession first = await TaskAsync(episode), second = await TaskAsync(episode);
            first.SpeechProvider = second.SpeechProvider = null;
            var recognizer = new AnsweringRecognizer();

            await V4ShortDramaCloud.RecognizeAsync(first, first.Sources.Single().Id, _ => { }, CancellationToken.None, recognizer);
            await V4ShortDramaCloud.RecognizeAsync(second, second.Sources.Single().Id, _ => { }, CancellationToken.None, recognizer);

            // The second task reuses the first result, and only one call reaches the recognizer.
            Assert.Equal(1, recognizer.Calls);
            V4ShortDramaSource reused = second.Sources.Single();
            // The reused source carries the first call's trace id and its dialogue segments.
            Assert.Equal(("已识别", "asr-standin-1"), (reused.SpeechState, reused.SpeechTraceId));
            Assert.Equal(["你终于回来了", "这次我不会再走"], reused.DialogueSegments.Select(segment => segment.Text));
        }
        finally
        {
            V4ShortDramaProduction.Root = shared;
            CredentialStore.TestFile = null;
        }
    }

    [Fact]
    public async Task ACleanedPictureFromAnEarlierRemovalBoxIsNotApplied()
    {
        V4Session session = await WorkbenchAsync();
        // Original-caption removal is requested and confirmed, so ApplyPicture must choose one of
        // the cleaned pictures.
        session.Captions = new V4CaptionState { RemoveOriginal = true, RemovalConfirmed = true };
        // Returns a copy of the original composition with the video clip pointed at the given
        // file.
        CompositionDocument Picture(VideoInfo info)
        {
            CompositionDocument document = session.Original.Clone();
            var track = document.Project.Tracks.Single(track => track.Clips.Any(clip => clip.Info.Kind == MediaKind.Video));
            var clip = track.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
            // The video clip is replaced in the track with a copy that has only the new source and
            // info.
            track.Clips[track.Clips.IndexOf(clip)] = clip with { Source = info.Path, Info = info };
            // The library is rebuilt from the clips' distinct infos, so it lists the new file
            // instead of the old one.
            document.Library = [.. document.Project.Clips.Select(value => value.Info).Distinct()];
            return document;
        }
        VideoInfo stale = await TestMedia.VideoAsync(root, "旧范围清理.mp4", 6), cleaned = await TestMedia.VideoAsync(root, "当前范围清理.mp4", 6);
        // The caption step's result is from another removal box; the clean result matches the current one.
        (session.CaptionPictureResult, session.CaptionPictureFingerprint, session.CaptionPictureSourceHashes) = (Picture(stale), new string('0', 64), new() { [stale.Path] = new string('0', 64) });
        (session.CleanPictureResult, session.CleanPictureFingerprint, session.CleanPictureSourceHashes) = (Picture(cleaned), V4CaptionStages.CleaningFingerprint(session), new() { [cleaned.Path] = new string('1', 64) });

        CompositionDocument applied = V4CaptionStages.ApplyPicture(session);

        // The applied composition uses the current cleaned file.
        Assert.Equal(cleaned.Path, applied.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video).Source);
    }
}
