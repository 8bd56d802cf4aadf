/*
 * End-to-end tests for category mixing, effect batches, video mixing, background music, text
 * rewriting, shot splitting and online visual search, each run on real media that ffmpeg renders
 * into a temporary folder. VideoAsync makes short test-pattern or solid-color clips with a sine
 * tone, and CategoriesAsync turns those clips into one folder per category before importing the
 * folders into CategoryMixOptions. Several tests follow the same order: prepare a session into a
 * task folder, run it, then load the session back from that folder and probe the output files for
 * state strings, durations and track counts. The two visual-search tests reuse one matching
 * folder, so state written by one search decides what the next search may do.
 */
using System.Globalization;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class MixToolsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so the GUID suffix gives every test its
    /// own folder and files from one test can't reach another.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "MixToolsTests_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Deletes recursively, guarded so a test that never created the folder doesn't throw during
    /// cleanup.
    /// </summary>
    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Formats durations for ffmpeg arguments: invariant culture keeps a dot as the decimal
    /// separator on any locale, and "0.###" drops trailing zeros, so 3 becomes "3", 2.5 becomes
    /// "2.5" and 1.23456 becomes "1.235".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A small test-pattern video with a tone, made with ffmpeg's lavfi sources.</summary>
    private async Task<string> VideoAsync(string subfolder, string name, double seconds, string color = "")
    {
        var directory = Path.Combine(folder, subfolder);
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, name);
        // An empty color selects the moving testsrc2 pattern, otherwise a solid frame, e.g. color
        // "red" and 3 s give "color=c=red:s=320x240:r=25:d=3".
        var picture = color.Length > 0 ? $"color=c={color}:s=320x240:r=25:d={N(seconds)}" : $"testsrc2=s=320x240:r=25:d={N(seconds)}";
        // Two lavfi inputs, the picture and a 440 Hz sine at 48 kHz of the same length; -shortest
        // ends the file at the shorter stream so picture and sound stop together, and -y
        // overwrites an existing file of that name.
        await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), ["-v", "error", "-y", "-f", "lavfi", "-i", picture,
            "-f", "lavfi", "-i", $"sine=frequency=440:sample_rate=48000:duration={N(seconds)}",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", file]);
        return file;
    }

    private async Task<CategoryMixOptions> CategoriesAsync(params (string Name, double[] Seconds)[] categories)
    {
        // Writes each category's files into a subfolder named after the category, red for even and
        // blue for odd indexes, each as long as its entry in Seconds.
        foreach (var category in categories)
            for (var index = 0; index < category.Seconds.Length; index++)
                await VideoAsync(category.Name, $"{category.Name}{index}.mp4", category.Seconds[index], index % 2 == 0 ? "red" : "blue");
        // Imports the category folders; options then takes the imported categories as a list, and
        // that list's order is the one the first test expects every job's picks to follow.
        var imported = await CategoryMixProduction.ImportCategoriesAsync(categories.Select(category => Path.Combine(folder, category.Name)).ToArray(), _ => { }, CancellationToken.None);
        var options = new CategoryMixOptions { Categories = imported.Categories.ToList() };
        // Output stays inside the per-test folder, so Dispose also removes the rendered results.
        options.Settings.OutputFolder = Path.Combine(folder, "成品");
        return options;
    }

    [Fact]
    public async Task CategoryMixDrawsEveryCategoryInOrderAndRendersTheResult()
    {
        // Two categories of two 3 s files each; with one 1–2 s material per video and two videos,
        // each category needs two distinct files, exactly the number it has.
        var options = await CategoriesAsync(("开头", new double[] { 3, 3 }), ("结尾", new double[] { 3, 3 }));
        foreach (var category in options.Categories) category.Rule = new CategoryMixRule { MinSeconds = 1, MaxSeconds = 2, MaterialsPerVideo = 1 };
        options.Settings.Videos = 2;
        var task = Path.Combine(folder, "任务");
        // The dialog hands over a clone, which has no scanned sources; the folders are read again.
        var session = await CategoryMixProduction.PrepareAsync(options.Clone(), task, _ => { }, CancellationToken.None);
        // Only jobs of the session's current batch are checked, so jobs carrying another Batch
        // value don't enter the assertions.
        var jobs = session.Jobs.Where(job => job.Batch == session.Batch).ToArray();
        Assert.Equal(2, jobs.Length);
        foreach (var job in jobs)
        {
            // Each job holds one pick per category, in category order.
            Assert.Equal(options.Categories.Select(category => category.Id), job.Picks.Select(pick => pick.CategoryId));
            Assert.Equal(0, job.Picks[0].At);
            // Picks are laid end to end: the second starts where the first one's length ends,
            // compared to six decimal places.
            Assert.Equal(job.Picks[0].Seconds, job.Picks[1].At, 6);
            Assert.All(job.Picks, pick => Assert.InRange(pick.Seconds, 1, 2));
        }
        // Without repeats, the two results never share a file within a category.
        foreach (var category in options.Categories)
            Assert.Equal(2, jobs.Select(job => job.Picks.Single(pick => pick.CategoryId == category.Id).Identity).Distinct().Count());

        // After rendering, the session is loaded back from the task folder, so the checks below
        // read the persisted states and paths rather than the in-memory session.
        await CategoryMixProduction.RunAsync(session, task, _ => { }, CancellationToken.None);
        var reloaded = await CategoryMixSession.LoadAsync(task);
        foreach (var job in reloaded.Jobs)
        {
            Assert.Equal("已完成", job.State);
            var info = await new Transcoder().ProbeAsync(job.Video, CancellationToken.None);
            Assert.Equal(MediaKind.Video, info.Kind);
            // Rendered length must match the sum of the picks within 0.2 s, e.g. picks of 1.4 s
            // and 1.8 s give about 3.2 s.
            Assert.Equal(job.Picks.Sum(pick => pick.Seconds), info.Duration, 0.2);
        }
    }

    [Fact]
    public async Task CategoryMixInspectionNamesTheCategoryThatRunsOutWithoutRepeats()
    {
        // 人物 has three files and 产品 one; two videos without repeats need two files per category,
        // so only 产品 falls short.
        var options = await CategoriesAsync(("人物", new double[] { 3, 3, 3 }), ("产品", new double[] { 3 }));
        foreach (var category in options.Categories) category.Rule = new CategoryMixRule { MinSeconds = 1, MaxSeconds = 2, MaterialsPerVideo = 1 };
        options.Settings.Videos = 2;
        // Inspection only reports capacity; the overall CanCreate is expected false because one
        // category falls short, and Reason must name that category.
        var inspection = await CategoryMixProduction.InspectAsync(options.Clone(), Path.Combine(folder, "任务"), _ => { }, CancellationToken.None);
        Assert.False(inspection.CanCreate);
        var product = options.Categories.Single(category => category.Name == "产品");
        Assert.False(inspection.Capacities.Single(capacity => capacity.CategoryId == product.Id).CanCreate);
        Assert.True(inspection.Capacities.Single(capacity => capacity.CategoryId != product.Id).CanCreate);
        Assert.Contains("产品", inspection.Reason);
    }

    [Fact]
    public async Task CategoryMixSplitsTheWholeVoiceOverAllRequiredShots()
    {
        // Each category holds a single 5 s file and only MaterialsPerVideo is set, leaving the
        // shot lengths to be derived from the voice.
        var options = await CategoriesAsync(("甲", new double[] { 5 }), ("乙", new double[] { 5 }));
        foreach (var category in options.Categories) category.Rule = new CategoryMixRule { MaterialsPerVideo = 1 };
        // A 6 s testsrc2 clip with its 440 Hz tone is the voice source.
        var audio = await VideoAsync("声音", "口播.mp4", 6);
        // Switches the settings to the 音频 mode; Inputs[0] then carries the voice file.
        options.Settings.SwitchMode("音频");
        options.Settings.Inputs[0].Audio = audio;
        var session = await CategoryMixProduction.PrepareAsync(options.Clone(), Path.Combine(folder, "任务"), _ => { }, CancellationToken.None);
        var job = session.Jobs.Single();
        // PrepareAsync alone leaves the job in the 待检查 state; nothing is rendered in this test.
        Assert.Equal("待检查", job.State);
        // Two categories give two picks in the single job.
        Assert.Equal(2, job.Picks.Count);
        // Each category gets half of the full voice, and nothing of the voice is cut.
        Assert.All(job.Picks, pick => Assert.Equal(job.Seconds / 2, pick.Seconds, 3));
        // With a voice of about 6 s this means two picks of about 3 s, their sum equal to
        // job.Seconds to three decimal places.
        Assert.Equal(job.Seconds, job.Picks.Sum(pick => pick.Seconds), 3);
    }

    [Fact]
    public async Task EffectBatchRendersTheSpeedChangeWithOneAudioTrack()
    {
        // A 4 s source at speed 2 is expected to render to about 2 s.
        var source = await VideoAsync("素材", "原片.mp4", 4);
        var info = await new Transcoder().ProbeAsync(source, CancellationToken.None);
        var options = new EffectBatchOptions { Sources = [info] };
        options.Style.Speed = 2;
        options.Style.Color = new ColorTreatment(.05, 1.1, 1.2, .2);
        options.Output.Folder = Path.Combine(folder, "成品");
        // Container "MKV" must yield a file name ending in .mkv, checked below.
        options.Output.Container = "MKV";
        var task = Path.Combine(folder, "效果任务");
        var session = await EffectBatchProduction.PrepareAsync(options, task, _ => { }, CancellationToken.None);
        await EffectBatchProduction.RunAsync(session, task, _ => { }, CancellationToken.None);
        // State and video path are read back from the task folder after the run.
        var job = (await EffectBatchSession.LoadAsync(task)).Jobs.Single();
        Assert.Equal("已完成", job.State);
        Assert.EndsWith(".mkv", job.Video);
        var output = await new Transcoder().ProbeAsync(job.Video, CancellationToken.None);
        Assert.Equal("h264", output.Codec);
        // The speed change still leaves exactly one audio track in the output.
        Assert.Equal(1, output.AudioTracks);
        Assert.Equal(2, output.Duration, 0.2);
    }

    [Fact]
    public async Task EffectBatchMutedPreviewStillHasASilentTrack()
    {
        var source = await VideoAsync("素材", "原片.mp4", 3);
        var info = await new Transcoder().ProbeAsync(source, CancellationToken.None);
        var options = new EffectBatchOptions { Sources = [info] };
        // Muted with FrameStep 2; the preview must still carry one audio track, a silent one, as
        // the assertions below require.
        options.Style.Muted = true;
        options.Style.FrameStep = 2;
        options.Output.Folder = Path.Combine(folder, "成品");
        var preview = await EffectBatchProduction.PreviewAsync(options, info, Path.Combine(folder, "效果任务"), 1, 1, _ => { }, CancellationToken.None);
        var output = await new Transcoder().ProbeAsync(preview, CancellationToken.None);
        // The source is 320x240, so the shorter side must stay 240 whichever way the preview is
        // oriented.
        Assert.Equal(240, Math.Min(output.Width, output.Height));
        Assert.Equal(1, output.AudioTracks);
        Assert.Equal(1, output.Duration, 0.2);
    }

    [Fact]
    public async Task VideoMixCustomModeMakesSeparateResultsWithoutRepeats()
    {
        // Sources count by content hash, so each of the four files has a picture of its own.
        for (var index = 0; index < 4; index++) await VideoAsync("素材", $"片段{index}.mp4", 3, new[] { "green", "yellow", "red", "blue" }[index]);
        // All four files sit in one folder, so the import yields a single directory whose Settings
        // drive both results.
        var imported = await VideoMixProduction.ImportDirectoriesAsync([Path.Combine(folder, "素材")], _ => { }, CancellationToken.None);
        var options = new VideoMixOptions { Directories = imported.Directories.ToList() };
        var settings = options.Directories[0].Settings;
        // Two videos of two materials each need four picks; with four distinct files and no
        // repeats every file is used exactly once, which the distinct-identity count of 4 checks.
        settings.MinSeconds = 1; settings.MaxSeconds = 2; settings.MaterialsPerVideo = 2; settings.Videos = 2;
        settings.OutputFolder = Path.Combine(folder, "成品");
        var task = Path.Combine(folder, "任务");
        var session = await VideoMixProduction.PrepareAsync(options, task, _ => { }, CancellationToken.None);
        await VideoMixProduction.RunAsync(session, task, _ => { }, CancellationToken.None);
        var jobs = (await VideoMixSession.LoadAsync(task)).Jobs;
        Assert.Equal(2, jobs.Count);
        Assert.All(jobs, job => Assert.Equal("已完成", job.State));
        Assert.Equal(4, jobs.SelectMany(job => job.Picks).Select(pick => pick.Identity).Distinct().Count());
        foreach (var job in jobs)
            Assert.Equal(job.Picks.Sum(pick => pick.Seconds), (await new Transcoder().ProbeAsync(job.Video, CancellationToken.None)).Duration, 0.2);
    }

    [Fact]
    public async Task SmartMusicAddsOneBackgroundTrackAsLongAsTheProject()
    {
        // A 4 s clip whose probed info becomes the only clip of the voice track.
        var voice = await new Transcoder().ProbeAsync(await VideoAsync("素材", "讲话.mp4", 4), CancellationToken.None);
        var project = new CompositionProject { Engaged = true, Tracks = [new CompositionTrack { Name = "人声", Clips = [new CompositionClip(Guid.NewGuid(), voice.Path, voice, 0, 0, 4, false)] }] };
        var music = Path.Combine(folder, "音乐.wav");
        // The 1.5 s 220 Hz sine is shorter than the 4 s project, so a 4 s music clip below means
        // the builder lengthened the music to the project.
        await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), ["-v", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=220:sample_rate=48000:duration=1.5", music]);
        // VoiceTracks refers to the track by Id, so the project has to be built before these
        // options.
        var options = new SmartMusicOptions { Music = music, VoiceTracks = [project.Tracks[0].Id] };
        var first = await SmartMusic.BuildAsync(project, options, Path.Combine(folder, "音乐任务"), _ => { }, CancellationToken.None);
        // Building again replaces the earlier music track instead of stacking another one.
        var second = await SmartMusic.BuildAsync(first, options, Path.Combine(folder, "音乐任务"), _ => { }, CancellationToken.None);
        // Exactly one track named 智能背景音乐 after two builds, holding exactly one clip.
        var track = Assert.Single(second.Tracks, item => item.Name == "智能背景音乐");
        var clip = Assert.Single(track.Clips);
        Assert.Equal(4, (await new Transcoder().ProbeAsync(clip.Source, CancellationToken.None)).Duration, 0.1);
    }

    /// <summary>
    /// Records every requested Version and answers with the supplied delegate's text, so a test
    /// picks the reply per version and checks which versions were asked for.
    /// </summary>
    private sealed class RewriteStandIn(Func<TextRewriteRequest, string> write) : ITextRewriteGenerator
    {
        public List<int> Versions { get; } = [];
        public Task<string> GenerateAsync(TextRewriteRequest request, CancellationToken token)
        {
            Versions.Add(request.Version);
            return Task.FromResult(write(request));
        }
    }

    [Fact]
    public async Task TextRewriteFlagsAVersionThatDropsAnOriginalNumber()
    {
        // The original text holds the numbers 500 and 12; two versions are requested.
        var options = new TextRewriteOptions { Inputs = [new TextRewriteInput { Name = "产品介绍", Text = "这款保温杯容量500毫升，保温12小时。" }], Versions = 2 };
        var task = Path.Combine(folder, "改写任务");
        var session = await TextRewriteProduction.PrepareAsync(options, task, CancellationToken.None);
        // Version 0 keeps both numbers, version 1 keeps neither.
        var generator = new RewriteStandIn(request => request.Version == 0 ? "容量500毫升的保温杯，能保温12小时。" : "这款保温杯能保温很久。");
        await TextRewriteProduction.RunAsync(session, task, _ => { }, CancellationToken.None, generator);
        // Order() makes the check independent of the order in which versions were generated.
        Assert.Equal(new[] { 0, 1 }, generator.Versions.Order());
        var jobs = session.Jobs.OrderBy(job => job.Version).ToArray();
        // The faithful version ends 已生成, and the one without the numbers ends 需修改 with a blocking
        // 数字缺失 warning.
        Assert.Equal("已生成", jobs[0].State);
        Assert.Equal("需修改", jobs[1].State);
        Assert.Contains(jobs[1].Warnings, warning => warning.Kind == "数字缺失" && warning.Blocking);
    }

    [Fact]
    public async Task WorkflowSplitsAClipAtTheDetectedCut()
    {
        var file = Path.Combine(folder, "两个镜头.mp4");
        // VideoAsync isn't used here, so the folder must exist before ffmpeg writes into it.
        Directory.CreateDirectory(folder);
        // Two 2 s solid-color segments joined by concat give one 4 s video with a hard cut at 2 s
        // and no audio stream.
        await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), ["-v", "error", "-y", "-f", "lavfi", "-i", "color=c=red:s=320x240:r=25:d=2",
            "-f", "lavfi", "-i", "color=c=blue:s=320x240:r=25:d=2", "-filter_complex", "[0:v][1:v]concat=n=2:v=1:a=0", "-c:v", "libx264", "-pix_fmt", "yuv420p", file]);
        var info = await new Transcoder().ProbeAsync(file, CancellationToken.None);
        var clip = new CompositionClip(Guid.NewGuid(), file, info, 0, 0, info.Duration, false);
        var project = new CompositionProject { Engaged = true, Tracks = [new CompositionTrack { Name = "画面", Clips = [clip] }] };
        // Detection with threshold .3 must find two shots, the first ending near 2 s.
        var shots = await WorkflowProduction.DetectAsync(clip, .3, _ => { }, CancellationToken.None);
        Assert.Equal(2, shots.Count);
        Assert.Equal(2, shots[0].End, 0.1);
        // Split keeps the original clip's Id on the first piece, starts the second at the second
        // shot's start, and loses no time: the pieces still add up to the source length.
        var split = WorkflowProduction.Split(project, clip.Id, shots);
        var clips = split.Tracks[0].Clips.OrderBy(item => item.At).ToArray();
        Assert.Equal(2, clips.Length);
        Assert.Equal(clip.Id, clips[0].Id);
        Assert.Equal(shots[1].Start, clips[1].At, 6);
        Assert.Equal(info.Duration, clips.Sum(item => item.Duration), 6);
    }

    /// <summary>An online analysis whose every reply fails the check: an empty answer, as a paid call can come back.</summary>
    private sealed class EmptyReplies : IVisualSearchAnalysis
    {
        /// <summary>
        /// Counts how often analysis was actually invoked, which tells the tests whether a search
        /// reached the service.
        /// </summary>
        public int Calls { get; private set; }
        public void Prepare(CancellationToken token) { }
        public Task<T> AnalyzeAsync<T>(string model, string prompt, IReadOnlyList<string> images, CancellationToken token) where T : class
        {
            Calls++;
            // Deserializing "{}" gives an object with nothing filled in from the reply, which the
            // search's check rejects.
            return Task.FromResult(System.Text.Json.JsonSerializer.Deserialize<T>("{}", JsonStore.Options)!);
        }
    }

    /// <summary>One picture, one line, searched online as smart mix searches its task's 素材匹配 folder.</summary>
    private async Task<Func<TornerexSettings, Task>> OnlineSearchAsync(EmptyReplies analysis)
    {
        // A 2 s blue clip is the only picture searched.
        var picture = await new Transcoder().ProbeAsync(await VideoAsync("素材", "海.mp4", 2, "blue"), CancellationToken.None);
        // This folder holds the search state; the retry and local-mode calls in the tests target
        // the same path, so what one search writes decides the next.
        var matching = Path.Combine(folder, "任务", "素材匹配");
        // Returned as a closure so a test can repeat the same search with different settings.
        return settings => SmartMixMatching.SearchAsync([picture], [new SmartMixQuery("sea", "蓝色的海")], 6, matching, _ => { }, CancellationToken.None, settings, analysis);
    }

    [Fact]
    public async Task VisualSearchSendsARejectedPaidCallAgainOnlyAfterItIsReviewed()
    {
        var analysis = new EmptyReplies();
        var search = await OnlineSearchAsync(analysis);
        var online = TornerexVisualSearch.SettingsFor("tornerex", "qwen3.5-plus");
        // The first search makes one analysis call, gets the empty reply and fails.
        await Assert.ThrowsAsync<IOException>(() => search(online));
        // The rejected reply may have been charged: the next search stops before calling out.
        var held = await Assert.ThrowsAsync<IOException>(() => search(online));
        // The held search fails with its own message instead of calling out.
        Assert.Contains("核对后重新分析", held.Message);
        // Still one call: the second search stopped before reaching analysis.
        Assert.Equal(1, analysis.Calls);
        // Once AllowReviewedRetryAsync returns 1 for this folder, the next search calls out again
        // and fails again on the still-empty reply, bringing the count to 2.
        Assert.Equal(1, await TornerexVisualSearch.AllowReviewedRetryAsync(Path.Combine(folder, "任务", "素材匹配"), CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => search(online));
        Assert.Equal(2, analysis.Calls);
    }

    [Fact]
    public async Task VisualSearchSwitchedToLocalCpuNeverGoesBackOnline()
    {
        var analysis = new EmptyReplies();
        var search = await OnlineSearchAsync(analysis);
        var online = TornerexVisualSearch.SettingsFor("tornerex", "qwen3.5-plus");
        // One online call fails and leaves its state in the matching folder.
        await Assert.ThrowsAsync<IOException>(() => search(online));
        // Switching the folder to local fixes its matching method.
        await TornerexVisualSearch.UseLocalAsync(Path.Combine(folder, "任务", "素材匹配"), CancellationToken.None);
        // Online settings can no longer reach the service for this task, reviewed or not.
        var fixedMethod = await Assert.ThrowsAsync<IOException>(() => search(online));
        Assert.Contains("已固定素材匹配方式", fixedMethod.Message);
        // The call count stays at 1, and the stored selection reads local.
        Assert.Equal(1, analysis.Calls);
        Assert.Equal("local", TornerexVisualSearch.ReadSelection(Path.Combine(folder, "任务", "素材匹配")).Provider);
    }
}
