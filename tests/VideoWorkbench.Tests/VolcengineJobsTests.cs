using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Starts the Volcengine stand-in once for the whole test run and points the program's Volcengine
/// settings at it before any client reads them (the clients keep the first address they read).
/// </summary>
public sealed class VolcengineStandIn : IAsyncLifetime
{
    private static readonly Lazy<Task<VolcengineService>> Shared = new(async () =>
    {
        var service = await VolcengineService.StartAsync();
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_VOLC_SPEECH_BASE", service.ApiBase);
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_VOLC_ARK_BASE", service.ApiBase);
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_VOLC_MUSIC_BASE", service.Address.ToString());
        return service;
    });

    internal VolcengineService Service { get; private set; } = null!;

    public async Task InitializeAsync() => Service = await Shared.Value;

    public Task DisposeAsync() => Task.CompletedTask;
}

/// <summary>
/// The Volcengine jobs against the stand-in: dialogue recognition of a drama source, narration
/// speech as transition narration asks for it and transition narration itself, AI music and the
/// run's music step, the Ark keyframe image, Ark's highlight plan (in the default preset's run and
/// the short-drama AI recommendation) and the mix enhancement's editorial analysis.
/// </summary>
[Collection("StudioStorage")]
public sealed class VolcengineJobsTests : IClassFixture<VolcengineStandIn>, IDisposable
{
    private readonly VolcengineService service;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "volcengine-jobs-" + Guid.NewGuid().ToString("N"));
    private readonly string root = V4ShortDramaProduction.Root;

    public VolcengineJobsTests(VolcengineStandIn standIn)
    {
        service = standIn.Service;
        Directory.CreateDirectory(folder);
        StudioStorage.TestRoot = Path.Combine(folder, "studio");
        // The recognised dialogue is also kept per source under Root, where a later run would find it.
        V4ShortDramaProduction.Root = Path.Combine(folder, "短剧");
        // The Ark jobs read the user's Ark key from the credential store.
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        AiAccountSetup.Save(AiService.VolcArk, "ark-standin-key-0123456789");
    }

    public void Dispose()
    {
        StudioStorage.TestRoot = null;
        CredentialStore.TestFile = null;
        V4ShortDramaProduction.Root = root;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private static VolcSpeechClient Client() => new(_ => Task.FromResult(new VolcSpeechCredentials { AuthMode = "api-key", Secret = "volc-test-key-1" }))
    { PollInterval = TimeSpan.FromMilliseconds(200) };

    /// <summary>An episode with sound 0–1.2 s and 2.2–3.7 s, silence around it, or of the given length, sound and picture filters.</summary>
    private async Task<string> EpisodeAsync(string seconds = "4.5", string sound = "between(t\\,0\\,1.2)+between(t\\,2.2\\,3.7)", string picture = "")
    {
        var video = Path.Combine(folder, "第1集.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc2=size=320x240:rate=25:duration={seconds}{picture}",
            "-f", "lavfi", "-i", $"aevalsrc=0.5*sin(2*PI*330*t)*({sound}):s=48000:d={seconds}",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", video]);
        return video;
    }

    private async Task<V4ShortDramaSession> TaskAsync(string name, string video)
    {
        var session = await V4ShortDramaProduction.CreateAsync(Path.Combine(folder, name));
        await V4ShortDramaProduction.ImportAsync(session, [video], _ => { }, CancellationToken.None);
        return session;
    }

    // The relay (the licence server) refuses here: the audio goes to the stand-in under a relay
    // address of the program's own form.
    private readonly List<string> relayed = [];
    private Task<(string, string)> Upload(string path, CancellationToken token)
    {
        var id = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var url = AccountClient.Server + "api/media-relay/" + id + ".mp3";
        service.Media.Publish(url, path); relayed.Add(id);
        return Task.FromResult((id, url));
    }

    [Fact]
    public async Task RecognitionGivesTheSourceOneLinePerStretchOfSpeech()
    {
        var session = await TaskAsync("任务", await EpisodeAsync());
        var source = session.Sources.Single();

        await V5VolcRecognition.RecognizeAsync(session, source, _ => { }, CancellationToken.None, Client(), Upload, (_, _) => Task.CompletedTask);

        Assert.Single(relayed);
        Assert.Equal(2, source.Cues.Count);
        Assert.Equal(["片段1", "片段2"], source.Cues.Select(cue => cue.Text));
        Assert.InRange(source.Cues[0].Start, 0, .15);
        Assert.InRange(source.Cues[0].End, 1.1, 1.4);
        Assert.InRange(source.Cues[1].Start, 2.1, 2.4);
        Assert.InRange(source.Cues[1].End, 3.6, 3.9);
        Assert.False(source.SpeechPending);
    }

    /// <summary>A speech service that accepts every submit at once and keeps each task processing.</summary>
    private sealed class StillProcessing : HttpMessageHandler
    {
        internal readonly System.Collections.Concurrent.ConcurrentQueue<(string Path, DateTime At)> Calls = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            Calls.Enqueue((path, DateTime.UtcNow));
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { RequestMessage = request, Content = new StringContent("{}") };
            response.Headers.TryAddWithoutValidation("X-Api-Status-Code", path.EndsWith("submit", StringComparison.Ordinal) ? "20000000" : "20000001");
            return Task.FromResult(response);
        }
    }

    [Fact]
    public async Task TwoRecognitionsWaitingBetweenQueriesLeaveRoomForAThird()
    {
        var handler = new StillProcessing();
        using var http = new HttpClient(handler);
        var client = new VolcSpeechClient(_ => Task.FromResult(new VolcSpeechCredentials { AuthMode = "api-key", Secret = "volc-test-key-1" }), http, (_, _) => Task.CompletedTask)
        { PollInterval = TimeSpan.FromSeconds(6), MaximumQueries = 2 };
        Task Recognize(char hash) => client.RecognizeAsync(new VolcSpeechRecognitionRequest { PublicAudioUrl = AccountClient.Server + "api/media-relay/" + new string(hash, 43) + ".mp3",
            SourceHash = new string(hash, 64), DurationSeconds = 3 }, folder, _ => { }, CancellationToken.None);

        var polling = new[] { Recognize('a'), Recognize('b') };
        while (handler.Calls.Count(call => call.Path.EndsWith("query", StringComparison.Ordinal)) < 2) await Task.Delay(20);
        var started = DateTime.UtcNow;
        var third = Recognize('c');
        while (handler.Calls.Count(call => call.Path.EndsWith("submit", StringComparison.Ordinal)) < 3) await Task.Delay(20);

        // The third submit goes out while the first two wait for their next query.
        Assert.InRange(handler.Calls.Last(call => call.Path.EndsWith("submit", StringComparison.Ordinal)).At - started, TimeSpan.Zero, TimeSpan.FromSeconds(3));
        foreach (var running in polling.Append(third)) await Assert.ThrowsAsync<IOException>(() => running);
    }

    [Fact]
    public async Task AVolcengineMixRecognisesItsNewEpisodeThroughVolcengine()
    {
        // An earlier task had this episode recognised by Volcengine. Without a login the relay
        // refuses a fresh upload, so the new task's episode takes that answer.
        var video = await EpisodeAsync();
        var earlier = await TaskAsync("前一任务", video);
        await V5VolcRecognition.RecognizeAsync(earlier, earlier.Sources.Single(), _ => { }, CancellationToken.None, Client(), Upload, (_, _) => Task.CompletedTask);
        var session = await TaskAsync("任务", video);
        session.SpeechProvider = "volcengine";
        var source = session.Sources.Single();

        // The call the mix makes for each episode without a saved answer.
        await V4ShortDramaCloud.RecognizeAsync(session, source.Id, _ => { }, CancellationToken.None);

        Assert.Equal(["片段1", "片段2"], source.Cues.Select(cue => cue.Text));
        Assert.True(V5VolcRecognition.IsSource(source));
        Assert.Equal(V5VolcRecognition.Fingerprint(source), source.SpeechFingerprint);
        Assert.Single(relayed);
    }

    [Fact]
    public async Task NarrationSpeechCarriesEveryWordAtItsPlaceInTheAudio()
    {
        // The request transition narration sends for one window.
        var request = new VolcSpeechSynthesisRequest { Text = "他终于回来了，可是没人认出他。", VoiceId = "zh_male_m191_uranus_bigtts", Language = "zh", SpeechRate = 10, Instruction = "像自然讲故事一样讲述。", MaximumSeconds = 300 };
        var spoken = service.Requests.Count(line => line.EndsWith("/tts/unidirectional/sse", StringComparison.Ordinal));

        var result = await Client().SynthesizeAsync(request, Path.Combine(folder, "旁白"), _ => { }, CancellationToken.None);

        Assert.Equal("他终于回来了可是没人认出他", string.Concat(result.Words.Select(word => word.Text)).Replace("，", "").Replace("。", ""));
        Assert.Equal(13, result.Words.Count);
        Assert.All(result.Words.Zip(result.Words.Skip(1)), pair => Assert.Equal(pair.First.End, pair.Second.Start, 3));
        Assert.InRange(result.Words[^1].End, result.Info!.Duration - .3, result.Info.Duration + .15);
        Assert.True(File.Exists(result.AudioPath));
        var again = await Client().SynthesizeAsync(request, Path.Combine(folder, "旁白"), _ => { }, CancellationToken.None);
        Assert.True(again.Reused);
        Assert.Equal(spoken + 1, service.Requests.Count(line => line.EndsWith("/tts/unidirectional/sse", StringComparison.Ordinal)));
    }

    [Fact]
    public async Task AiMusicIsTheFixedLengthPieceAsVerifiedWav()
    {
        // The music answer names its file on the service's file host; this client takes that host to
        // the stand-in.
        var music = new VolcAutoMixAiMusicService(_ => Task.FromResult(("AKLTstandin01", "standin-secret-01")), new HttpClient(new HostMap(service.Address)));

        var generated = await music.GenerateAsync(24, "轻快温暖的钢琴纯音乐，适合家庭短剧转场", Path.Combine(folder, "配乐"), _ => { }, CancellationToken.None);

        Assert.Equal(MediaKind.Audio, generated.Info.Kind);
        Assert.Equal("pcm_s16le", generated.Info.Codec);
        Assert.InRange(generated.Info.Duration, 29.5, 30.5);
        Assert.Equal(64, generated.Hash.Length);
        Assert.True(File.Exists(generated.Path));
        Assert.False(string.IsNullOrEmpty(generated.TaskId));
    }

    [Fact]
    public async Task AKeyframeEditIsOneArkImageAtTheFixedPortraitSizeReusedWithoutAskingAgain()
    {
        // A frame of the cut, as the illustrated mix takes it, redrawn by the Seedream Pro model.
        var frame = Path.Combine(folder, "原帧.jpg");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=720x1280:rate=1", "-frames:v", "1", "-q:v", "2", frame]);
        var images = new VolcAutoMixKeyframeImageService(_ => Task.FromResult("ark-standin-key-1"), null, new HttpClient(new HostMap(service.Address)));
        const string prompt = "把这一帧重绘为短剧剧情漫画插画，保留人物数量和场景关系。";

        var image = await VolcAutoMixKeyframeImage.GenerateForModelAsync(frame, prompt, Path.Combine(folder, "漫绘"), VolcAutoMixKeyframeImage.ProModel, _ => { }, CancellationToken.None, _ => Task.FromResult(""), images);

        var info = await new Transcoder().ProbeAsync(image, CancellationToken.None);
        Assert.Equal((1600, 2848), (info.Width, info.Height));
        var again = await VolcAutoMixKeyframeImage.GenerateForModelAsync(frame, prompt, Path.Combine(folder, "漫绘"), VolcAutoMixKeyframeImage.ProModel, _ => { }, CancellationToken.None, _ => Task.FromResult(""), images);
        Assert.Equal(image, again);
        Assert.Single(service.Requests, line => line.EndsWith("/images/generations", StringComparison.Ordinal));
    }

    [Fact]
    public async Task TheRunsAiMusicStepFitsTheGeneratedPieceToTheCutAndReusesItWithoutAskingAgain()
    {
        // The V4 run's music step with 火山AI配乐 chosen, for a 40 s cut.
        var music = new VolcAutoMixAiMusicService(_ => Task.FromResult(("AKLTstandin01", "standin-secret-01")), new HttpClient(new HostMap(service.Address)));
        var options = new V4AutoMixMusicOptions { Source = "ai" };
        var musicFolder = Path.Combine(folder, "配乐");

        var prepared = await V4AutoMixMusic.PrepareAsync(options, 40, musicFolder, _ => { }, CancellationToken.None, music);

        Assert.Equal("ai", prepared.Source);
        Assert.False(string.IsNullOrEmpty(prepared.TaskId));
        Assert.InRange(prepared.Info.Duration, 39.95, 40.05);
        var asked = service.Requests.Count;
        var again = await V4AutoMixMusic.PrepareAsync(options, 40, musicFolder, _ => { }, CancellationToken.None, music);
        Assert.Equal(prepared.Hash, again.Hash);
        Assert.Equal(asked, service.Requests.Count);
    }

    [Fact]
    public async Task TransitionNarrationSpeaksEachBridgeInsideItsWindowOverTheChosenMusic()
    {
        // Two 8 s shots, each with a line of dialogue; 30% of the cut narrated, written by Ark and spoken by
        // Volcengine speech, over the user's own music.
        var session = await TaskAsync("任务", (await TestMedia.VideoAsync(folder, "第1集.mp4", 16)).Path);
        var source = session.Sources.Single();
        source.Cues.AddRange([new CaptionCue { Text = "你终于回来了。", Start = 1, End = 3, TimingSource = "speech" }, new CaptionCue { Text = "我不会再走了。", Start = 9, End = 11, TimingSource = "speech" }]);
        session.Plan = [V4ShortDramaProduction.AddShot(session, source.Id, 0, 8, "重逢").Id, V4ShortDramaProduction.AddShot(session, source.Id, 8, 16, "承诺").Id];
        var music = await TestMedia.ToneAsync(folder, "配乐.wav", 20);
        session.Music = new V4AutoMixMusicOptions { Source = "local", LocalPath = music.Path, LocalHash = await ProjectTransport.HashAsync(music.Path, CancellationToken.None), LocalInfo = music };
        session.NarrationRequested = true;
        session.NarrationOptions = new V5NarrationOptions { Ratio = .3 };
        await session.SaveAsync();
        var recipe = new V4AutoMixRecipe { Revision = "5.4.0", UpdatedAt = DateTimeOffset.UtcNow };

        var result = await V5TransitionNarration.PrepareAsync(session, recipe, _ => { }, CancellationToken.None, Client());

        Assert.Equal("已完成", result.State);
        var window = Assert.Single(result.Transition!.Windows);
        Assert.Equal("此前你终于回来了。", result.Script);
        Assert.InRange(window.AudioInfo!.Duration, .3, window.Seconds - .04);
        Assert.All(window.Words, word => Assert.InRange(word.Start, window.Start, window.End));
        Assert.InRange(result.MixedInfo!.Duration, 15.9, 16.1);
    }

    [Fact]
    public async Task TheDefaultPresetsRunTakesArksHighlightPlanToItsReport()
    {
        // The first preset as the window offers it, with the user's own music (the AI music's file host is not
        // reachable here). Without a login the relay refuses a fresh upload, so the episode takes the answer an
        // earlier task had from Volcengine: eight lines, two of them 3.5 s, the rest 3 s.
        try
        {
            CredentialStore.Save("volc-test-key-1", VolcSpeechSettings.ApiKeyTarget);
            (double Start, double End)[] lines = [(0, 3), (4, 7.5), (8.5, 12), (13, 16), (17, 20), (21, 24), (25, 28), (29, 32)];
            var video = await EpisodeAsync("33", string.Join('+', lines.Select(line => $"between(t\\,{line.Start}\\,{line.End})")));
            var earlier = await TaskAsync("前一任务", video);
            await V5VolcRecognition.RecognizeAsync(earlier, earlier.Sources.Single(), _ => { }, CancellationToken.None, Client(), Upload, (_, _) => Task.CompletedTask);
            var options = V5CommonWorkflow.Create(V5CommonWorkflow.Presets[0]);
            options.Music = V4AutoMixMusic.FromChoice(true, "", (await TestMedia.ToneAsync(folder, "配乐.wav", 20)).Path, false);
            var job = await V4AutoMix.CreateAsync([video], options, _ => { }, CancellationToken.None);
            V4AutoMixCostEstimate.Confirm(job, await V4AutoMixCostEstimate.EstimateAsync(job), 5m, acknowledgeUnknownPrices: true);
            await V4AutoMix.SaveAsync(job);
            Spending.Confirm = (_, price, _) => Task.FromResult(new SpendingDecision(true, price ?? .05m, false));

            var report = await V4AutoMix.RunAsync(job, _ => { }, CancellationToken.None);

            // Every line's shot, in the episode's order, as their 25 s fall short of the 65 s target; Ark says so.
            var analysis = job.Session.Analysis;
            Assert.Equal(job.Session.Shots.Where(shot => shot.Selected).OrderBy(shot => shot.Start).Select(shot => shot.Id), analysis.RecommendedShotIds);
            Assert.Equal(8, analysis.RecommendedShotIds.Count);
            Assert.StartsWith("按片段表顺序选取8段", analysis.Summary);
            Assert.Contains(analysis.Warnings, warning => warning.StartsWith("有依据的片段共") && warning.EndsWith("不足目标65秒。"));
            Assert.Equal(analysis.RecommendedShotIds, job.Session.Plan);
            Assert.Equal(("待查看报告", report), (job.Stage, job.Report));
        }
        finally { Spending.Confirm = null; }
    }

    [Fact]
    public async Task TheShortDramaAiRecommendationTakesTheTablesShotsWithEvidenceUpToTheTarget()
    {
        // Four 4 s shots, the second without dialogue; an 8 s target.
        var session = await TaskAsync("任务", (await TestMedia.VideoAsync(folder, "第1集.mp4", 16)).Path);
        var source = session.Sources.Single();
        source.Cues.AddRange([new CaptionCue { Text = "你终于回来了。", Start = 1, End = 3, TimingSource = "speech" },
            new CaptionCue { Text = "我不会再走了。", Start = 9, End = 11, TimingSource = "speech" }, new CaptionCue { Text = "那就留下吧。", Start = 13, End = 15, TimingSource = "speech" }]);
        var shots = Enumerable.Range(0, 4).Select(index => V4ShortDramaProduction.AddShot(session, source.Id, index * 4, index * 4 + 4, "镜头" + index)).ToArray();
        foreach (var shot in shots) shot.Selected = true;
        session.TargetSeconds = 8;
        await session.SaveAsync();

        // What the window's AI 推荐 runs past its licence check.
        await V4ShortDramaCloud.AnalyzeAsync(session, _ => { }, CancellationToken.None);

        Assert.Equal("已完成", session.Analysis.State);
        Assert.Equal([shots[0].Id, shots[2].Id], session.Analysis.RecommendedShotIds);
        Assert.Equal("按片段表顺序选取2段，共8秒，从“你终于回来了。”开始。", session.Analysis.Summary);
        Assert.Contains(session.Analysis.Warnings, warning => warning.StartsWith("部分已选片段没有抽样图片或字幕依据"));
    }

    [Fact]
    public async Task TheMixEnhancementTakesArksOrderQuotesHooksTitlesAndFraming()
    {
        // A letterboxed episode (picture from 60 to 300 of 320 lines) in two 8 s shots, planned in reverse, with
        // every switch of the editorial analysis on.
        var video = await EpisodeAsync("16", "1", ",pad=320:320:0:60");
        var options = V5CommonWorkflow.Create(V5CommonWorkflow.Presets[0]);
        options.Enhancements = new V5MixOptions { KeyDialogue = true, Coherence = true, HookVariants = true, SafeFraming = true, PublishKit = true };
        var job = await V4AutoMix.CreateAsync([video], options, _ => { }, CancellationToken.None);
        var session = job.Session;
        var source = session.Sources.Single();
        source.Cues.AddRange([new CaptionCue { Text = "你终于回来了。", Start = 1, End = 3, TimingSource = "speech" },
            new CaptionCue { Text = "你还走吗？", Start = 4, End = 6, TimingSource = "speech" }, new CaptionCue { Text = "我不会再走了！", Start = 9, End = 11, TimingSource = "speech" }]);
        var (reunion, promise) = (V4ShortDramaProduction.AddShot(session, source.Id, 0, 8, "重逢"), V4ShortDramaProduction.AddShot(session, source.Id, 8, 16, "承诺"));
        session.Plan = [promise.Id, reunion.Id];

        // The run's step after its plan.
        await V5MixEnhancements.PrepareAsync(job, _ => { }, CancellationToken.None);

        var plan = session.Editorial!;
        Assert.Equal([reunion.Id, promise.Id], plan.AppliedOrder);
        Assert.Equal(plan.AppliedOrder, session.Plan);
        var advice = plan.Shots.ToDictionary(item => plan.References[item.Shot]);
        Assert.Equal(("你终于回来了。", "suspense", 100d), (advice[reunion.Id].Quote, advice[reunion.Id].HookKind, advice[reunion.Id].HookScore));
        Assert.Equal(("我不会再走了！", "conflict", 58d), (advice[promise.Id].Quote, advice[promise.Id].HookKind, advice[promise.Id].HookScore));
        Assert.All(advice.Values, item =>
        {
            Assert.Equal(("top", 1d), (item.CaptionZone, item.Confidence));
            Assert.Equal([0, .1875, 1, .9375], item.ProtectedBox!);
        });
        Assert.Equal(["你终于回来了。", "我不会再走了！", "你还走吗？"], plan.Titles);
        Assert.Equal("你终于回来了。你还走吗？我不会再走了！", plan.Description);
        Assert.Equal(["第1集"], plan.Tags);
        Assert.DoesNotContain(plan.Notes, note => note.StartsWith("增强建议不完整", StringComparison.Ordinal));
    }
}
