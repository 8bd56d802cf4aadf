/*
 * Runs the V4 one-click mix from CreateAsync through RunAsync, then ExportAsync, SaveAsync and
 * LoadAsync, ReviseAsync, the cost approval and spending cap, and the retry of a failed
 * recognition. Tests share the StudioStorage collection so they do not run in parallel with other
 * users of the same static storage root. Each test points credentials, studio storage and the
 * production root into its own folder, and Dispose restores them.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The V4 one-click run as its window starts it: the recipe comes from the workflow recipe stand-in, and a random mix
/// with the original sound needs no cloud service, so it runs here to its report.
/// </summary>
[Collection("StudioStorage")]
public sealed class V4AutoMixRunTests : IClassFixture<VolcengineStandIn>, IDisposable
{
    private readonly string folder = TestMedia.Folder("v4-automix-run");
    /// <summary>
    /// The production root in force before the test, put back in Dispose.
    /// </summary>
    private readonly string root = V4ShortDramaProduction.Root;

    public V4AutoMixRunTests()
    {
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        // With interactive setup off, a missing account or key ends in an exception instead of a
        // prompt.
        AiAccountSetup.Interactive = false;
        StudioStorage.TestRoot = Path.Combine(folder, "studio");
        V4ShortDramaProduction.Root = Path.Combine(folder, "短剧");
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        // Some tests install a Spending.Confirm that approves everything. Clearing it keeps that
        // approval from reaching the next test.
        Spending.Confirm = null;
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
        // CreateAsync builds and saves the task from the source paths, and RunAsync then takes the
        // saved task through its steps, reporting each one through messages.
        var job = await V4AutoMix.CreateAsync([video.Path], options, messages.Add, CancellationToken.None);

        var report = await V4AutoMix.RunAsync(job, messages.Add, CancellationToken.None);

        // Stage 待查看报告 with an empty LastError means the run stopped at the report without an
        // error.
        Assert.Equal(("待查看报告", ""), (job.Stage, job.LastError));
        Assert.Same(report, job.Report);
        Assert.Equal(await ProjectTransport.HashAsync(report.CandidatePath, CancellationToken.None), report.CandidateHash);
        // The candidate is the planned cut, compared in full, from the 40 s source, and its bytes differ from it.
        var candidate = await new Transcoder().ProbeAsync(report.CandidatePath, CancellationToken.None);
        Assert.InRange(report.ComparedSeconds, 1, report.SourceSeconds);
        Assert.InRange(candidate.Duration, report.ComparedSeconds - .15, report.ComparedSeconds + .15);
        Assert.Equal(video.Duration, report.SourceSeconds, 2);
        // One source gives one fingerprint, and BytesDiffer shows the candidate is not a byte copy
        // of it.
        Assert.True(Assert.Single(report.FileFingerprints).BytesDiffer);
        Assert.StartsWith("1份视频 → ", report.Summary);
        Assert.True(File.Exists(report.CandidatePoster));
        Assert.Equal("5/5 · 生成导出报告，未替用户确认效果或导出", messages[^1]);
    }

    [Fact]
    public async Task TheChosenLanguageSubtitleEraseAndPictureLookReachTheRun()
    {
        // With the MediaKit key saved, the run reaches the erase upload, so the refusal below
        // comes from the relay's login check and not from a missing key.
        AiAccountSetup.Save(AiService.MediaKit, "mediakit-standin-key-01");
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 40);
        var options = new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random",
            Delivery = new() { OutputLanguage = "en", EraseOriginalSubtitles = true, NarrationCaptions = false }, Enhancements = new() { Picture = new() { Look = "warm" } } };
        var messages = new List<string>();
        var job = await V4AutoMix.CreateAsync([video.Path], options, messages.Add, CancellationToken.None);

        // The run throws, but the language and the picture look were already applied to the
        // session, as the checks below show.
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => V4AutoMix.RunAsync(job, messages.Add, CancellationToken.None));

        // The source has no dialogue to infer a language from: the chosen one is taken as it is.
        Assert.Equal("en", job.Session.ContentLanguage);
        // The erase step uploads the rendered candidate through the relay, which refuses.
        Assert.Equal("请先登录账号。", refused.Message);
        Assert.Contains(messages, message => message.StartsWith("原字幕云端精细擦除", StringComparison.Ordinal));
        // The candidate's shots carry the warm look, counted as the report counts the picture step.
        var clips = V4ShortDramaProduction.BuildDocument(job.Session).Project.Tracks.Single(track => track.Name == "短剧片段与原声").Clips;
        Assert.All(clips, clip => Assert.Equal(.12, clip.Color!.Warmth, 6));
    }

    [Fact]
    public async Task AnEnglishNarrationPresetRunsToItsReportWithEnglishNarrationCaptionsAndTheLook()
    {
        // The Ark key and the speech key give the narration and speech steps their credentials.
        AiAccountSetup.Save(AiService.VolcArk, "ark-standin-key-0123456789");
        CredentialStore.Save("volc-test-key-1", VolcSpeechSettings.ApiKeyTarget);
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 40);
        var options = V5CommonWorkflow.Create(V5CommonWorkflow.Presets[0]);
        // A 20 s tone file, made as a wav file, is chosen as the local music.
        options.Music = V4AutoMixMusic.FromChoice(true, "", (await TestMedia.ToneAsync(folder, "配乐.wav", 20)).Path, false);
        options.Delivery!.OutputLanguage = "en";
        options.Enhancements!.Picture!.Look = "warm";
        var job = await V4AutoMix.CreateAsync([video.Path], options, _ => { }, CancellationToken.None);
        // The episode's lines as an earlier recognition left them (the relay refuses a fresh upload without a login).
        (double Start, double End)[] lines = [(0, 3), (4, 7.5), (8.5, 12), (13, 16), (17, 20), (21, 24), (25, 28), (29, 32)];
        // Eight cues between 0 and 32 s are stored as speech-timed lines. The session is saved so
        // the run starts from them.
        job.Session.Sources.Single().Cues.AddRange(lines.Select((line, index) => new CaptionCue
            { Text = $"Line {index + 1}, you came back to us.", Start = line.Start, End = line.End, TimingSource = "speech" }));
        await job.Session.SaveAsync();
        // The estimate is approved under a cap of 5 with unknown prices acknowledged, and the job
        // is saved with that approval before the run.
        V4AutoMixCostEstimate.Confirm(job, await V4AutoMixCostEstimate.EstimateAsync(job), 5m, acknowledgeUnknownPrices: true);
        await V4AutoMix.SaveAsync(job);
        // Every spending request is approved at its quoted price, or at 0.05 when the quote has no
        // price.
        Spending.Confirm = (_, price, _) => Task.FromResult(new SpendingDecision(true, price ?? .05m, false));

        var report = await V4AutoMix.RunAsync(job, _ => { }, CancellationToken.None);

        Assert.Equal(("待查看报告", report), (job.Stage, job.Report));
        // The narration is English, and the burnt-in captions are its words at their spoken times.
        var windows = job.Session.AudioRebuild!.Transition!.Windows;
        Assert.NotEmpty(windows);
        Assert.All(windows, window => V5ContentLanguage.ValidateText(window.Text, "en"));
        // Joined with spaces, the narration windows and the burnt-in caption lines must give the
        // same text.
        Assert.Equal(string.Join(' ', windows.Select(window => window.Text)), string.Join(' ', job.Delivery!.Captions.Select(line => line.Text)));
        var clips = V4ShortDramaProduction.BuildDocument(job.Session).Project.Tracks.Single(track => track.Name == "短剧片段与原声").Clips;
        Assert.All(clips, clip => Assert.Equal(.12, clip.Color!.Warmth, 6));
    }

    /// <summary>A task on one episode, made and checked to its report as the primary button runs it.</summary>
    private static async Task<V4AutoMixJob> FinishedAsync(VideoInfo video, V4AutoMixOptions options)
    {
        // The same create-then-run path as the primary button. The run's result is read back from
        // the job's fields.
        var job = await V4AutoMix.CreateAsync([video.Path], options, _ => { }, CancellationToken.None);
        await V4AutoMix.RunAsync(job, _ => { }, CancellationToken.None);
        return job;
    }

    [Fact]
    public async Task TheExportIsTheCheckedCandidateWithItsReportAndAChangedCandidateIsNotExported()
    {
        var job = await FinishedAsync(await TestMedia.VideoAsync(folder, "第1集.mp4", 40), new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random" });
        var target = Path.Combine(folder, "导出");

        // A candidate changed after its report is refused before anything is copied.
        var bytes = await File.ReadAllBytesAsync(job.CandidatePath);
        // Appending one character changes the candidate's hash, so the export must refuse it. The
        // original bytes are written back afterwards.
        await File.AppendAllTextAsync(job.CandidatePath, "x");
        await Assert.ThrowsAsync<IOException>(() => V4AutoMix.ExportAsync(job, target, _ => { }, CancellationToken.None));
        Assert.False(Directory.Exists(target) && Directory.EnumerateFiles(target, "*.mp4").Any());
        await File.WriteAllBytesAsync(job.CandidatePath, bytes);

        var path = await V4AutoMix.ExportAsync(job, target, _ => { }, CancellationToken.None);

        // The name is 一键精选_, then the first 8 of the 32 hex digits of the job Id, an underscore
        // and the first 12 characters of the candidate hash.
        var stem = Path.Combine(target, "一键精选_" + job.Id.ToString("N")[..8] + "_" + job.CandidateHash[..12]);
        Assert.Equal(stem + ".mp4", path);
        Assert.Equal(job.CandidateHash, await ProjectTransport.HashAsync(path, CancellationToken.None));
        Assert.Equal(job.ReportHash, await ProjectTransport.HashAsync(stem + "_导出报告.html", CancellationToken.None));
        Assert.Equal(("已导出", path), (job.Stage, job.ExportPath));
    }

    [Fact]
    public async Task ASavedTaskOpensAgainAndAStaleCopyCannotOverwriteIt()
    {
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 20);
        var job = await V4AutoMix.CreateAsync([video.Path], new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random" }, _ => { }, CancellationToken.None);

        // Loading from the job's file gives a second copy of the same task.
        var opened = await V4AutoMix.LoadAsync(job.FileName);
        Assert.Equal((job.Id, job.Session.Id, job.OptionsFingerprint), (opened.Id, opened.Session.Id, opened.OptionsFingerprint));
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(job.Options, JsonStore.Options), System.Text.Json.JsonSerializer.Serialize(opened.Options, JsonStore.Options));
        Assert.Equal(video.Path, Assert.Single(opened.Session.Sources).Info.Path);

        // The reopened task saves its own change; the copy opened before it no longer matches the file.
        opened.Stage = "已检查";
        await V4AutoMix.SaveAsync(opened);
        Assert.Equal("已检查", (await V4AutoMix.LoadAsync(job.FileName)).Stage);
        // The earlier copy no longer matches the file that the reopened task just saved, so its
        // save is refused.
        await Assert.ThrowsAsync<IOException>(() => V4AutoMix.SaveAsync(job));
    }

    [Fact]
    public async Task TheConfirmedTotalCapStopsAPaidCallThatWouldPassIt()
    {
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 40);
        // Highlight mode with cloud analysis and dialogue recognition gives an estimate with an
        // asr-1 line and some unknown prices.
        var job = await V4AutoMix.CreateAsync([video.Path], new V4AutoMixOptions { AudioMode = "original", MixStrategy = "highlight", UseCloudAnalysis = true, RecognizeDialogue = true }, _ => { }, CancellationToken.None);
        var estimate = await V4AutoMixCostEstimate.EstimateAsync(job);
        var recognition = estimate.Lines.Single(line => line.Id == "asr-1");
        Assert.True(estimate.HasUnknownPrices);

        // Unknown prices must be acknowledged with the cap; then the approval binds this task as estimated.
        Assert.Throws<BudgetNotSubmittedException>(() => V4AutoMixCostEstimate.Confirm(job, estimate, 0.02m));
        V4AutoMixCostEstimate.Confirm(job, estimate, 0.02m, acknowledgeUnknownPrices: true);
        Assert.True(V4AutoMixCostEstimate.IsApprovalCurrent(job, estimate));
        await V4AutoMix.SaveAsync(job);

        // Inside the run's scopes, each paid call is checked against the whole-task cap before it is recorded.
        Spending.Confirm = (_, price, _) => Task.FromResult(new SpendingDecision(true, price ?? 0, false));
        // Scope tags the entries with the task Id, and Enforce checks each reservation against the
        // confirmed total cap.
        using (Spending.Scope(job.Id))
        using (V4AutoMixCostEstimate.Enforce(job))
        {
            var whole = new SpendingQuote(recognition.Name, recognition.PriceKey, recognition.UnitsMax, recognition.UnitPrice, recognition.Basis);
            // Reserving the recognition line's full UnitsMax would pass the 0.02 cap.
            var refused = await Assert.ThrowsAsync<BudgetNotSubmittedException>(() => Spending.ReserveAsync(whole, CancellationToken.None));
            Assert.Contains("超过用户确认的总上限", refused.Message);
            var half = whole with { Units = recognition.UnitsMax / 2 };
            // Half of UnitsMax still fits under the cap, so a reservation is returned.
            Assert.NotNull(await Spending.ReserveAsync(half, CancellationToken.None));
        }
        // Only the half reservation was recorded, under this task's Id.
        Assert.Equal(job.Id, Assert.Single(await Spending.EntriesAsync()).TaskId);

        // A changed task no longer holds the approval, so the window asks again.
        job.Options.TargetSeconds = 20;
        Assert.False(V4AutoMixCostEstimate.IsApprovalCurrent(job, estimate));
    }

    [Fact]
    public async Task AReplacedShotMakesASeparateRevisionThatRunsToItsOwnReport()
    {
        // Eight 5 s scenes with hard cuts, so the scene shots left out of the random 30 s plan are real candidates.
        var episode = Path.Combine(folder, "第1集.mp4");
        // "color=c=red:" ends with ':', so the size and rate are appended straight after it. The
        // other names get '='. For example, "testsrc2" becomes "testsrc2=size=320x240:rate=25".
        string[] pictures = ["testsrc2", "smptebars", "mandelbrot", "rgbtestsrc", "color=c=red:", "testsrc", "color=c=blue:", "cellauto"];
        // Inputs 0 to 7 are the eight 5 s pictures and input 8 is the 40 s sine. The pictures are
        // concatenated into one video, and audio is mapped from input 8.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y",
            .. pictures.SelectMany(picture => new[] { "-t", "5", "-f", "lavfi", "-i", (picture.EndsWith(':') ? picture : picture + "=") + "size=320x240:rate=25" }),
            "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=40",
            "-filter_complex", string.Concat(pictures.Select((_, index) => $"[{index}:v]")) + "concat=n=8:v=1:a=0,format=yuv420p[v]",
            "-map", "[v]", "-map", "8:a", "-c:v", "libx264", "-c:a", "aac", "-shortest", episode]);
        var parent = await FinishedAsync(await new Transcoder().ProbeAsync(episode, CancellationToken.None), new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random", Enhancements = new() { LocalRevision = true } });
        var parentText = await File.ReadAllTextAsync(parent.FileName);
        var session = parent.Session;
        // A choice the replacement dialog offers: an unused shot of the same episode, 0.5 to 12 s, here overlapping no planned shot.
        var planned = session.Plan.Select(id => session.Shots.Single(shot => shot.Id == id)).ToArray();
        // Two shots overlap when each starts before the other ends. The chosen shot overlaps none
        // of the planned shots.
        var replacement = session.Shots.First(shot => !session.Plan.Contains(shot.Id) && shot.Seconds is >= .5 and <= 12
            && !planned.Any(other => other.Start < shot.End && other.End > shot.Start));
        var old = planned[0];

        var revision = await V4AutoMix.ReviseAsync(parent, old.Id, replacement.Id, null, null, CancellationToken.None);

        Assert.NotEqual(parent.Id, revision.Id);
        Assert.Equal(parent.FileName, revision.RevisionRequest!.ParentFile);
        Assert.Equal(session.Name + "_修订", revision.Session.Name);
        // The replacement takes exactly the position of the replaced shot in the revision's plan.
        Assert.Equal(replacement.Id, revision.Session.Plan[session.Plan.IndexOf(old.Id)]);
        // The parent's saved file is byte-for-byte the same text after the revision is made.
        Assert.Equal(parentText, await File.ReadAllTextAsync(parent.FileName));
        var report = await V4AutoMix.RunAsync(revision, _ => { }, CancellationToken.None);
        Assert.Equal("待查看报告", revision.Stage);
        Assert.NotEqual(parent.CandidateHash, report.CandidateHash);
    }

    [Fact]
    public async Task LocalMusicWithoutNarrationIsMixedUnderTheOriginalSoundAndReported()
    {
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 40);
        var music = Path.Combine(folder, "配乐.wav");
        // A 6 s music file, far shorter than the 40 s source.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "sine=frequency=330:sample_rate=48000:duration=6", music]);
        var options = new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random", AudioFinish = new(), Music = V4AutoMixMusic.FromChoice(true, "", music, false) };

        var job = await FinishedAsync(video, options);

        Assert.Equal("待查看报告", job.Stage);
        var mixed = job.AudioFinish!.Music!;
        Assert.Equal(Path.GetFullPath(music), mixed.OriginalPath);
        Assert.Equal(options.Music.LocalHash, mixed.SourceHash);
        Assert.Equal(await ProjectTransport.HashAsync(mixed.Path, CancellationToken.None), mixed.Hash);
        // The audio finishing output is the candidate itself.
        Assert.Equal(job.AudioFinish.OutputHash, job.CandidateHash);
        Assert.Equal("已加入独立新配乐", job.Report!.Findings.Single(finding => finding.Dimension == "无解说配乐").Status);
    }

    [Fact]
    public async Task TheAiMusicKeysAreSavedOnlyWithConsentAndUnderTheNamesTheServiceReads()
    {
        // The 「设置火山 AI 配乐（AK / SK）」 dialog's save, as ConfigureMusicService calls it.
        await Assert.ThrowsAsync<IOException>(() => V4AutoMixMusicConfiguration.SaveAsync("AKLTexample01", "secret-example-01", false, CancellationToken.None));
        Assert.False(V4AutoMixMusicConfiguration.Enabled);

        await V4AutoMixMusicConfiguration.SaveAsync("AKLTexample01", "secret-example-01", true, CancellationToken.None);

        Assert.True(V4AutoMixMusicConfiguration.Enabled);
        Assert.Equal(("AKLTexample01", "secret-example-01"), (CredentialStore.Load(VolcAutoMixAiMusicService.AccessKeyTarget), CredentialStore.Load(VolcAutoMixAiMusicService.SecretKeyTarget)));
    }

    [Fact]
    public async Task TheQuickPublishCopyIsWrittenBesideTheExportAndNeverReplacedByOtherText()
    {
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 10);
        var job = await V4AutoMix.CreateAsync([video.Path], new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random" }, _ => { }, CancellationToken.None);
        // The tags include a "#" prefix and a blank entry, and the description has surrounding
        // spaces. The expected text trims the description, writes each tag with one "#" and drops
        // the blank tag.
        job.Session.Editorial = new V5EditorialPlan { Options = new() { PublishKit = true }, Titles = ["她回来了", "备选"], Description = " 十年后重逢。 ", Tags = ["逆袭", "#甜宠", " "] };
        var exported = Path.Combine(folder, "导出", "一键精选_1.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(exported)!);

        await V5PublishCopy.ExportAlongsideAsync(job, exported, CancellationToken.None);
        // Writing the same copy a second time is accepted.
        await V5PublishCopy.ExportAlongsideAsync(job, exported, CancellationToken.None);

        var copy = Path.Combine(folder, "导出", "一键精选_1_快手介绍.txt");
        Assert.Equal("标题\n她回来了\n\n介绍与标签\n十年后重逢。\n\n#逆袭 #甜宠\n", await File.ReadAllTextAsync(copy));
        job.Session.Editorial.Titles[0] = "另一个标题";
        // Once the title changes, the existing copy file is not replaced, and its first title
        // stays.
        await Assert.ThrowsAsync<IOException>(() => V5PublishCopy.ExportAlongsideAsync(job, exported, CancellationToken.None));
        Assert.StartsWith("标题\n她回来了", await File.ReadAllTextAsync(copy));
    }

    [Fact]
    public async Task AFailedRecognitionIsPreparedForARetryOnlyBeforeThePlan()
    {
        var video = await TestMedia.VideoAsync(folder, "第1集.mp4", 10);
        var job = await V4AutoMix.CreateAsync([video.Path], new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random" }, _ => { }, CancellationToken.None);
        V4AutoMixCostEstimate.Confirm(job, await V4AutoMixCostEstimate.EstimateAsync(job), 1m, acknowledgeUnknownPrices: true);
        await V4AutoMix.SaveAsync(job);
        var source = Assert.Single(job.Session.Sources);
        // The recognition stand-in cannot fetch audio from an address nobody published, so it ends the task as failed.
        var client = new VolcSpeechClient(_ => Task.FromResult(new VolcSpeechCredentials { AuthMode = "api-key", Secret = "volc-test-key-1" })) { PollInterval = TimeSpan.FromMilliseconds(200) };
        var id = new string('g', 43);
        // The upload delegate returns the id with a relay address built from it, and the removal
        // delegate does nothing.
        await Assert.ThrowsAsync<V5SourceRecognitionFailureException>(() => V5VolcRecognition.RecognizeAsync(job.Session, source, _ => { }, CancellationToken.None, client,
            (_, _) => Task.FromResult((id, AccountClient.Server + "api/media-relay/" + id + ".mp3")), (_, _) => Task.CompletedTask));
        var failure = source.SpeechFailure!;

        // A task that already has its plan keeps its failure; nothing is recorded.
        job.PlanPrepared = true;
        // With PlanPrepared set, the retry is refused and no record folder is created.
        var refused = await Assert.ThrowsAsync<IOException>(() => V4AutoMix.PrepareFailedRecognitionRetryAsync(job, source.Id));
        Assert.Contains("已有后续编排或成片", refused.Message);
        Assert.False(Directory.Exists(Path.Combine(job.Session.Folder, "火山识别重试记录")));
        job.PlanPrepared = false;

        // Preparing the retry writes one record named by the new attempt id. It clears the
        // approval, the estimate and the failure, sets the stage, and saves the task.
        await V4AutoMix.PrepareFailedRecognitionRetryAsync(job, source.Id);

        var record = Assert.Single(Directory.GetFiles(Path.Combine(job.Session.Folder, "火山识别重试记录")));
        using var json = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(record));
        Assert.Equal(failure.RequestId, json.RootElement.GetProperty("PreviousFailure").GetProperty("RequestId").GetString());
        Assert.Equal(Path.GetFileNameWithoutExtension(record), source.SpeechAttemptId);
        Assert.True(job.CostApproval is null && job.CostEstimate is null && source.SpeechFailure is null);
        Assert.Equal(("等待确认重新识别费用", "未提交"), (job.Stage, source.SpeechState));
        Assert.Equal("等待确认重新识别费用", (await V4AutoMix.LoadAsync(job.FileName)).Stage);
    }

    [Fact]
    public async Task ATaskTakesAtMostTenDifferentConfirmedEpisodes()
    {
        // Eleven paths exceed the limit of ten, and two paths that differ only in letter case
        // count as the same episode. Neither call leaves a saved task behind.
        var options = new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random", EpisodesConfirmed = true };
        var eleven = Enumerable.Range(1, 11).Select(number => Path.Combine(folder, $"第{number}集.mp4")).ToArray();
        var one = Path.Combine(folder, "第1集.mp4");
        await Assert.ThrowsAsync<IOException>(() => V4AutoMix.CreateAsync(eleven, options, _ => { }, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => V4AutoMix.CreateAsync([one, one.ToUpperInvariant()], options, _ => { }, CancellationToken.None));
        options.EpisodesConfirmed = null;
        // With EpisodesConfirmed cleared, two episodes are refused until the user confirms they
        // belong to one drama.
        var unconfirmed = await Assert.ThrowsAsync<IOException>(() => V4AutoMix.CreateAsync(eleven[..2], options, _ => { }, CancellationToken.None));
        Assert.Contains("同一部短剧", unconfirmed.Message);
        Assert.False(Directory.Exists(V4ShortDramaProduction.Root) && Directory.EnumerateFiles(V4ShortDramaProduction.Root, "一键任务.v4auto", SearchOption.AllDirectories).Any());
    }
}
