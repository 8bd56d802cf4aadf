/*
 * Covers the V5 layer in three test classes: the first holds checks that need no service
 * (editorial replies, options, relay addresses, picture quality), the second runs the delivery
 * stage's subtitle erase against an in-process MediaKit service, and the third runs the local
 * steps on real media through ffmpeg. MediaKitStandIn starts that service once, when the module
 * loads, and publishes its address through an environment variable before any client is built.
 * Both stateful classes point the static storage hooks (credentials file, studio root, short-drama
 * root) into their own folder in the constructor and restore them in Dispose. Sharing the
 * "StudioStorage" collection keeps xUnit from running them side by side against those same
 * statics.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class V5ServicesTests
{
    /// <summary>
    /// Wraps the model text as choices[0].message.content with finish_reason "stop", the shape
    /// ParseReply is fed in these tests.
    /// </summary>
    private static string Envelope(string content) =>
        JsonSerializer.Serialize(new { choices = new[] { new { message = new { content }, finish_reason = "stop" } } });

    [Fact]
    public void EditorialReplyReadsVisualAdviceConservativelyAndSurvivesARoundTrip()
    {
        // S01 gives a hook score and a visual block without fastMotion, while S02's role is the
        // number 5 where a string belongs.
        string raw = Envelope("{\"order\":[\"S01\",\"S02\"],\"shots\":["
            + "{\"shot\":\"S01\",\"hookScore\":70,\"visual\":{\"scene\":\"客厅\",\"role\":\"speaker\",\"frame\":\"medium\"}},"
            + "{\"shot\":\"S02\",\"visual\":{\"scene\":\"街道\",\"role\":5}}],\"titles\":[\"真相\"]}");

        V5EditorialReply reply = V5MixEnhancements.ParseReply(raw);
        // Serializing and reading back with JsonStore.Options checks that the parsed reply
        // survives the store's own settings.
        V5EditorialReply again = JsonSerializer.Deserialize<V5EditorialReply>(JsonSerializer.Serialize(reply, JsonStore.Options), JsonStore.Options)!;

        // A missing fastMotion counts as fast, and a field of the wrong kind is marked invalid.
        Assert.True(reply.Shots![0].Visual!.FastMotion);
        Assert.Equal("medium", reply.Shots[0].Visual!.Frame);
        Assert.Equal("invalid", reply.Shots[1].Visual!.Role);
        Assert.Equal("speaker", again.Shots![0].Visual!.Role);
        Assert.Equal(70, again.Shots[0].HookScore);
    }

    [Fact]
    public void AnUnreadableEditorialReplyIsRefusedWithoutResubmitting()
    {
        // Prose with no JSON inside the envelope must throw IOException, and the message must
        // carry the phrase checked below.
        var error = Assert.Throws<IOException>(() => V5MixEnhancements.ParseReply(Envelope("剧情很精彩")));

        Assert.Contains("不自动重新收费", error.Message);
    }

    [Fact]
    public void AnUnknownLookIsRefused()
    {
        // Any look outside the accepted set throws, and "vivid" is one such value.
        Assert.Throws<IOException>(() => new V5PictureOptions { Look = "vivid" }.Validate());
    }

    [Fact]
    public void WeakShotRepairIsCappedAtTwentySecondsOrThirtyPercent()
    {
        // 30% of 120 s is 36 s, above the 20 s cap, so 20 wins. 30% of 30 s is 9 s, under the cap,
        // compared to six decimal places.
        Assert.Equal(20, V5PictureRestore.MaximumSeconds(120));
        Assert.Equal(9, V5PictureRestore.MaximumSeconds(30), 6);
    }

    [Fact]
    public void OnlyTheAccountServersRelayIsAPublicMediaAddress()
    {
        // 43 characters, the unpadded base64url length of 32 bytes, with "_", "-" and an
        // upper-case letter to cover that alphabet.
        string id = new string('a', 40) + "_-Z";
        // The accepted form is the account server, then api/media-relay/, the id and ".mp3", and
        // this call must not throw.
        VolcMediaKitClient.ValidatePublicUrl(AccountClient.Server + "api/media-relay/" + id + ".mp3");

        // The same path on another host is refused, as is the right host with a ".wav" ending.
        Assert.Throws<IOException>(() => VolcMediaKitClient.ValidatePublicUrl("https://files.example/api/media-relay/" + id + ".mp3"));
        Assert.Throws<IOException>(() => VolcMediaKitClient.ValidatePublicUrl(AccountClient.Server + "api/media-relay/" + id + ".wav"));
    }

    /// <summary>
    /// Builds a session as an analysis would leave it: one source with lines at 0.5–2.5 s and
    /// 3.5–5.5 s, and two selected shots, 0–3 s and 3–6 s, planned in that order. Each line lies
    /// wholly inside one shot, and the dictionary maps the reply's labels S01 and S02 to the shot
    /// ids.
    /// </summary>
    private static (V4ShortDramaSession Session, Dictionary<string, Guid> References) Episode(bool narration)
    {
        var source = new V4ShortDramaSource { Number = 1, Info = new VideoInfo("e1.mp4", 720, 1280, 9 / 16d, 30, 0, false, "h264", 10, 1, 1, 0, false, false) };
        source.Cues.Add(new CaptionCue { Start = 0.5, End = 2.5, Text = "你答应过我的事呢" });
        source.Cues.Add(new CaptionCue { Start = 3.5, End = 5.5, Text = "那笔钱我早就还了" });
        var first = new V4ShortDramaShot { SourceId = source.Id, Start = 0, End = 3, Selected = true };
        var second = new V4ShortDramaShot { SourceId = source.Id, Start = 3, End = 6, Selected = true };
        var session = new V4ShortDramaSession { NarrationRequested = narration, Sources = [source], Shots = [first, second], Plan = [first.Id, second.Id] };
        return (session, new Dictionary<string, Guid> { ["S01"] = first.Id, ["S02"] = second.Id });
    }

    [Fact]
    public void OnlyACompleteLineOfTheShotIsKeptAsItsKeyDialogue()
    {
        var (session, references) = Episode(true);
        var reply = new V5EditorialReply
        {
            Order = ["S02", "S01"],
            Shots = [new V5ShotAdvice { Shot = "S01", Quote = "你答应过我的事呢" }, new V5ShotAdvice { Shot = "S02", Quote = "那笔钱" }]
        };
        var notes = new List<string>();

        // S01 quotes its whole line and keeps it. S02 quotes only the opening part of its line, so
        // its quote is emptied, and the note counts one kept line.
        V5EditorialReply normalized = V5MixEnhancements.NormalizeEvidence(session, references, reply, notes);

        Assert.Equal("你答应过我的事呢", normalized.Shots!.Single(value => value.Shot == "S01").Quote);
        Assert.Equal("", normalized.Shots!.Single(value => value.Shot == "S02").Quote);
        Assert.Contains(notes, note => note.StartsWith("关键台词：1条", StringComparison.Ordinal));
    }

    [Fact]
    public void TheSuggestedOrderIsAppliedOnlyWithCoherenceAndNarration()
    {
        // Coherence is on, and the plan is built twice, differing only in whether narration was
        // requested.
        var options = new V5MixOptions { Coherence = true };
        string hash = new('A', 64);
        V5EditorialPlan Plan(bool narration)
        {
            var (session, references) = Episode(narration);
            var reply = V5MixEnhancements.NormalizeEvidence(session, references,
                new V5EditorialReply { Order = ["S02", "S01"], Shots = [new V5ShotAdvice { Shot = "S01" }, new V5ShotAdvice { Shot = "S02" }] }, []);
            return V5MixEnhancements.Interpret(session, options, references, reply, hash, hash);
        }

        V5EditorialPlan narrated = Plan(true), original = Plan(false);

        // With narration the reply's order is used, so S02 comes first.
        Assert.Equal(narrated.References["S02"], narrated.AppliedOrder[0]);
        // Without narration the applied order stays the plan's own, S01 then S02.
        Assert.Equal(original.OriginalOrder, original.AppliedOrder);
    }

    [Fact]
    public async Task PictureQualityFindsABlackOpening()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string video = Path.Combine(folder, "candidate.mp4");
        // Four seconds of test pattern whose first 1.5 seconds are painted black.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25:duration=4",
            "-vf", "drawbox=enable='lt(t,1.5)':color=black:t=fill", "-c:v", "libx264", "-pix_fmt", "yuv420p", video], folder, CancellationToken.None);
        string hash = await ProjectTransport.HashAsync(video, CancellationToken.None);

        V5PictureQualityResult result = await V5PictureQuality.AnalyzeAsync(video, hash, new V4ShortDramaSession(), [], new V5PictureOptions { QualityChecks = true }, CancellationToken.None);

        Assert.True(result.BlackSegments >= 1);
        Assert.Contains(result.Review, line => line.StartsWith("疑似黑场", StringComparison.Ordinal));
        Assert.Equal(hash, result.CandidateHash);
    }
}

/// <summary>
/// Starts the MediaKit stand-in when the test assembly loads: VolcMediaKitClient reads its address once.
/// </summary>
public sealed class MediaKitStandIn
{
    private static MediaKitService started = null!;

    /// <summary>
    /// Every fixture instance hands out the one service started for the module, so all tests using
    /// it see the same request log.
    /// </summary>
    internal MediaKitService Service => started;

    [ModuleInitializer]
    internal static void Start()
    {
        // A module initializer must be a parameterless static void method, so start-up is waited
        // on synchronously. The variable is set before any test can build a client.
        started = MediaKitService.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_MEDIAKIT_BASE", started.ApiBase);
    }
}

/// <summary>
/// Subtitle erase as the delivery stage runs it, against the MediaKit stand-in. The media reaches
/// the service only through the account server's relay, whose stand-in refuses: the one-click run
/// ends there, and the steps after the relay run with the test handing the file to the stand-in
/// under a relay address of the program's own form.
/// </summary>
[Collection("StudioStorage")]
public sealed class V5DeliveryMediaKitTests : IClassFixture<MediaKitStandIn>, IDisposable
{
    private readonly MediaKitService service;
    private readonly string folder = TestMedia.Folder("v5-delivery-mediakit");
    private readonly string root = V4ShortDramaProduction.Root;

    public V5DeliveryMediaKitTests(MediaKitStandIn standIn)
    {
        // Credentials, studio storage and the short-drama root go into this class's folder, and a
        // MediaKit key is saved with interactive setup switched off. The client thus has a key
        // while no account is signed in.
        service = standIn.Service;
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        StudioStorage.TestRoot = Path.Combine(folder, "studio");
        V4ShortDramaProduction.Root = Path.Combine(folder, "短剧");
        AiAccountSetup.Save(AiService.MediaKit, "mediakit-standin-key-01");
    }

    public void Dispose()
    {
        // Clearing the hooks and restoring the saved root undoes the constructor for the next
        // class in the collection.
        CredentialStore.TestFile = null;
        StudioStorage.TestRoot = null;
        V4ShortDramaProduction.Root = root;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Original audio with the random strategy, and delivery asks for the original subtitles to be
    /// erased without narration captions, so subtitle erase is the delivery step in play.
    /// </summary>
    private Task<V4AutoMixJob> JobAsync(VideoInfo video) => V4AutoMix.CreateAsync([video.Path],
        new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random", Delivery = new() { EraseOriginalSubtitles = true, NarrationCaptions = false } },
        _ => { }, CancellationToken.None);

    [Fact]
    public async Task AOneClickRunWithSubtitleEraseEndsAtTheRelaysRefusalBeforeAnySubmission()
    {
        var job = await JobAsync(await TestMedia.VideoAsync(folder, "第1集.mp4", 40));
        int before = service.Requests.Count;

        // The whole run must stop with UnauthorizedAccessException carrying the sign-in prompt
        // asserted below.
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => V4AutoMix.RunAsync(job, _ => { }, CancellationToken.None));

        Assert.Equal("请先登录账号。", error.Message);
        Assert.Equal(before, service.Requests.Count);
        // No receipt file may be left anywhere under the session folder, so nothing records a
        // placed task.
        Assert.Empty(Directory.GetFiles(job.Session.Folder, "任务收据.dpapi", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task SubtitleEraseRebuildsTheLowerBandAndKeepsPictureSizeAndSound()
    {
        var job = await JobAsync(await TestMedia.VideoAsync(folder, "第1集.mp4", 40));
        var clip = await TestMedia.VideoAsync(folder, "候选.mp4", 4);
        // The Relay delegate takes the place of the account upload, and a 200 ms poll keeps
        // waiting on the service short.
        var client = new VolcMediaKitClient(upload: Relay) { PollInterval = TimeSpan.FromMilliseconds(200) };

        var result = await V5Delivery.PrepareAsync(job, clip.Path, _ => { }, CancellationToken.None, client);

        var cleaned = result!.Cleaned!;
        Assert.Equal("erase-video-subtitle-pro", cleaned.ToolName);
        Assert.Equal(cleaned.Path, result.OutputPath);
        Assert.Equal(await ProjectTransport.HashAsync(clip.Path, CancellationToken.None), cleaned.SourceHash);
        // Width, height and audio track count must match the clip, and the duration may drift at
        // most 0.15 s.
        Assert.Equal((clip.Width, clip.Height, clip.AudioTracks), (result.OutputInfo!.Width, result.OutputInfo.Height, result.OutputInfo.AudioTracks));
        Assert.InRange(result.OutputInfo.Duration, clip.Duration - .15, clip.Duration + .15);
        // The picture above the band is the source's; the band itself is rebuilt.
        Assert.InRange(await PsnrAsync(clip.Path, cleaned.Path, "crop=iw:ih*4/5:0:0"), 30, double.PositiveInfinity);
        Assert.InRange(await PsnrAsync(clip.Path, cleaned.Path, "crop=iw:ih/5:0:ih*4/5"), 0, 24);
        // A second call on the same receipt reuses the result: nothing is submitted again.
        int submissions = service.Requests.Count(line => line == "POST /api/v1/tasks");
        // The receipt's own folder is given as the task folder, so this call meets the receipt the
        // first run left.
        var again = await client.ProcessAsync(VolcMediaKitTool.SubtitleErasePro, clip.Path, Path.GetDirectoryName(cleaned.ReceiptPath)!, _ => { }, CancellationToken.None);
        Assert.Equal((cleaned.Hash, cleaned.TaskId), (again.Hash, again.TaskId));
        Assert.Equal(submissions, service.Requests.Count(line => line == "POST /api/v1/tasks"));
    }

    [Fact]
    public async Task ASubmissionWhoseAnswerWasLostIsNeverSubmittedAgain()
    {
        var clip = await TestMedia.VideoAsync(folder, "候选.mp4", 2);
        string task = Path.Combine(folder, "原字幕擦除");
        int before = service.Requests.Count(line => line == "POST /api/v1/tasks");

        // AnswerLost lets the POST reach the service and then throws, so the service holds the
        // task while the client saw only a connection error.
        var lost = await Assert.ThrowsAsync<MediaKitConnectionException>(() => new VolcMediaKitClient(upload: Relay, http: new HttpClient(new AnswerLost()))
            .ProcessAsync(VolcMediaKitTool.SubtitleErasePro, clip.Path, task, _ => { }, CancellationToken.None));
        // A second client with a working connection, on the same task folder, must refuse with
        // IOException instead of posting again.
        var again = await Assert.ThrowsAsync<IOException>(() => new VolcMediaKitClient(upload: Relay)
            .ProcessAsync(VolcMediaKitTool.SubtitleErasePro, clip.Path, task, _ => { }, CancellationToken.None));

        Assert.Equal("inference", lost.Operation);
        Assert.Contains("是否受理尚未确认", again.Message);
        // Exactly one new task POST reached the service across both attempts.
        Assert.Equal(before + 1, service.Requests.Count(line => line == "POST /api/v1/tasks"));
    }

    // The relay (the licence server) refuses here: the file goes to the stand-in under a relay
    // address of the program's own form.
    private Task<(string Id, string Url)> Relay(string path, CancellationToken token)
    {
        // Base64 of 32 random bytes, with the padding removed and "+" and "/" swapped for "-" and
        // "_", gives a 43-character URL-safe id.
        var id = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var url = AccountClient.Server + "api/media-relay/" + id + ".mp4";
        service.Media.Publish(url, path);
        return Task.FromResult((id, url));
    }

    /// <summary>The submission reaches the service, and its answer is lost on the way back.</summary>
    private sealed class AnswerLost() : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request really goes out. Only for a POST is the answer then thrown away, and
            // other methods pass through untouched.
            var response = await base.SendAsync(request, cancellationToken);
            if (request.Method != HttpMethod.Post) return response;
            response.Dispose();
            throw new HttpRequestException("connection reset");
        }
    }

    /// <summary>The average PSNR of two videos over the same part of the picture.</summary>
    private static async Task<double> PsnrAsync(string first, string second, string crop)
    {
        var lines = new List<string>();
        // Both inputs get the same crop before ffmpeg's psnr filter, whose closing summary reports
        // "average:", or "inf" when the cropped pictures are identical.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-nostdin", "-i", first, "-i", second, "-lavfi", $"[0:v]{crop}[a];[1:v]{crop}[b];[a][b]psnr", "-f", "null", "-"], onLine: lines.Add);
        // The last matching line is taken, which is the summary printed after the whole run.
        var average = lines.Select(line => Regex.Match(line, @"average:([0-9.]+|inf)")).Last(match => match.Success).Groups[1].Value;
        // InvariantCulture keeps the decimal point readable whatever the machine's locale.
        return average == "inf" ? double.PositiveInfinity : double.Parse(average, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// The V5 steps that run on this machine, each on a task made as the short-drama window makes it
/// (imported ffmpeg episode, two selected shots), with the advice a finished analysis leaves.
/// </summary>
[Collection("StudioStorage")]
public sealed class V5LocalStepsTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("v5-local-steps");
    private readonly string root = V4ShortDramaProduction.Root;

    /// <summary>
    /// Sets the same hooks as the delivery class but saves no key, since these steps run on this
    /// machine.
    /// </summary>
    public V5LocalStepsTests()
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

    /// <summary>An 8 s episode with two selected shots, 0–3 s and 4–7 s, in the plan.</summary>
    private async Task<(V4ShortDramaSession Session, Dictionary<string, Guid> References)> TaskAsync(string name = "任务")
    {
        // An 8 s generated episode is imported into a fresh task folder named after the argument,
        // so two tasks in one test share no folder.
        var video = await TestMedia.VideoAsync(folder, name + "第1集.mp4", 8);
        var session = await V4ShortDramaProduction.CreateAsync(Path.Combine(folder, name));
        await V4ShortDramaProduction.ImportAsync(session, [video.Path], _ => { }, CancellationToken.None);
        var source = session.Sources.Single().Id;
        var first = V4ShortDramaProduction.AddShot(session, source, 0, 3, "开场");
        var second = V4ShortDramaProduction.AddShot(session, source, 4, 7, "转折");
        first.Selected = second.Selected = true;
        // UseSelected puts both selected shots into the plan, which later steps read in order: 0–3
        // s, then 4–7 s.
        V4ShortDramaProduction.UseSelected(session);
        return (session, new Dictionary<string, Guid> { ["S01"] = first.Id, ["S02"] = second.Id });
    }

    private static V5EditorialPlan Plan(V4ShortDramaSession session, Dictionary<string, Guid> references, V5MixOptions options, params V5ShotAdvice[] shots)
    {
        string hash = new('A', 64);
        // The reply always orders S01 before S02, so only the shot advice varies between tests.
        // The notes list is thrown away.
        var reply = V5MixEnhancements.NormalizeEvidence(session, references, new V5EditorialReply { Order = ["S01", "S02"], Shots = [.. shots] }, []);
        return V5MixEnhancements.Interpret(session, options, references, reply, hash, hash);
    }

    [Fact]
    public async Task AudioFinishBringsTheCandidateToMinusSixteenLufsAndKeepsItsVideoStream()
    {
        var episode = await TestMedia.VideoAsync(folder, "第1集.mp4", 40);
        // Original audio, the random strategy and default AudioFinish options, so the audio finish
        // is the step exercised on the candidate built below.
        var job = await V4AutoMix.CreateAsync([episode.Path], new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random", AudioFinish = new() },
            _ => { }, CancellationToken.None);
        // A quiet candidate: the tone 20 dB down.
        string candidate = Path.Combine(folder, "候选.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=6",
            "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=6", "-af", "volume=-20dB", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", candidate]);

        var result = (await V5AudioFinish.PrepareAsync(job, candidate, _ => { }, CancellationToken.None))!;

        // Measured apart from the program, by ffmpeg's EBU R128 meter.
        var lines = new List<string>();
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-nostdin", "-i", result.OutputPath, "-map", "0:a:0", "-af", "ebur128", "-f", "null", "-"], onLine: lines.Add);
        // The last "I:" line belongs to ebur128's closing summary of integrated loudness, whereas
        // earlier lines are running readings.
        double loudness = double.Parse(lines.Select(line => Regex.Match(line, @"^\s*I:\s*(-?[0-9.]+) LUFS")).Last(match => match.Success).Groups[1].Value, CultureInfo.InvariantCulture);
        // -16 LUFS with 0.8 LU of tolerance either way, and a true peak no higher than -1.5 dBFS.
        Assert.InRange(loudness, -16.8, -15.2);
        Assert.True(result.TruePeakDbfs <= -1.5);
        // Equal video stream hashes show the picture was carried over without re-encoding.
        Assert.Equal(await VideoHashAsync(candidate), await VideoHashAsync(result.OutputPath));
        Assert.Equal(await ProjectTransport.HashAsync(result.OutputPath, CancellationToken.None), result.OutputHash);
    }

    /// <summary>
    /// Stream-copies only the first video stream into ffmpeg's hash muxer, so the SHA-256 covers
    /// the encoded picture packets and ignores audio and container.
    /// </summary>
    private static Task<string> VideoHashAsync(string path) => ProcessRunner.RunAsync(new Transcoder().Ffmpeg,
        ["-v", "error", "-nostdin", "-i", path, "-map", "0:v:0", "-c:v", "copy", "-f", "hash", "-hash", "sha256", "-"]);

    [Fact]
    public async Task OpeningPreviewsFollowTheHookAdviceAndAnExportedWorkIsFoundInTheNextOnesHistory()
    {
        var options = new V5MixOptions { HookVariants = true, HistoryComparison = true };
        async Task<(V4AutoMixJob Job, V4AutoMixReport Report)> JobAsync(string name)
        {
            var (session, references) = await TaskAsync(name);
            // S02 scores 90 as a conflict hook and S01 40 as context, so the previews should lead
            // with S02.
            session.Editorial = Plan(session, references, options,
                new V5ShotAdvice { Shot = "S01", HookScore = 40, HookKind = "context", Summary = "交代" },
                new V5ShotAdvice { Shot = "S02", HookScore = 90, HookKind = "conflict", Summary = "对峙" });
            var report = new V4AutoMixReport();
            var source = session.Sources.Single();
            // Both tasks cut the same ranges from episodes of equal bytes.
            foreach (var shot in session.Plan.Select(id => session.Shots.Single(value => value.Id == id)))
                report.Mapping.Add(new() { Source = source.Name, SourceHash = source.Hash, SourceStart = shot.Start, SourceEnd = shot.End });
            // 16 random bytes in hex, padded with 32 zeros to 64 characters, give each task its
            // own candidate hash.
            var job = new V4AutoMixJob { Session = session, Options = new() { Enhancements = options }, CandidateHash = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + new string('0', 32), Report = report };
            return (job, report);
        }
        var (first, firstReport) = await JobAsync("第一版");
        // The first task has no exported work behind it, so its history stays empty. Exporting it
        // then gives the second task one earlier work to find.
        await V5MixEnhancements.PrepareExtrasAsync(first, firstReport, _ => { }, CancellationToken.None);
        string video = Path.Combine(folder, "导出", "第一版.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(video)!);
        await V5MixEnhancements.ExportExtrasAsync(first, video, CancellationToken.None);
        var (second, secondReport) = await JobAsync("第二版");

        await V5MixEnhancements.PrepareExtrasAsync(second, secondReport, _ => { }, CancellationToken.None);

        // The conflict shot comes first, then the other; each preview is the shot's own 3 s.
        var previews = first.Extras!.Artifacts.Where(value => value.ShotId.HasValue).ToArray();
        Assert.Equal([first.Session.Editorial!.References["S02"], first.Session.Editorial.References["S01"]], previews.Select(value => value.ShotId!.Value));
        Assert.InRange((await new Transcoder().ProbeAsync(previews[0].Path, CancellationToken.None)).Duration, 2.9, 3.1);
        // Export copies each preview byte for byte into a folder beside the video, named after it
        // with "_发布素材" added.
        string exported = Path.Combine(folder, "导出", "第一版_发布素材", Path.GetFileName(previews[0].Path));
        Assert.Equal(previews[0].Hash, await ProjectTransport.HashAsync(exported, CancellationToken.None));
        Assert.Empty(first.Extras.HistoryMatches);
        // One earlier work with full overlap is found, the 1 formatted by P0 in the current
        // culture.
        Assert.Equal($"第一版.mp4：本次来源时长重合{1d:P0}", Assert.Single(second.Extras!.HistoryMatches));
        Assert.Contains(secondReport.Findings, finding => finding.Dimension == "自己的作品历史" && finding.Status == "有1份历史选段重合");
    }

    [Fact]
    public async Task PictureAdviceCropsTheConfidentShotAndMatchesColourWithinTheScene()
    {
        var (session, references) = await TaskAsync();
        // The dedup preset is turned off, so only the picture advice changes the frames and
        // colour.
        V4ShortDramaDedup.ApplyPreset(session.Dedup, "off");
        var options = new V5MixOptions { SafeFraming = true, Picture = new() { ShotLanguage = true, MatchColor = true, Look = "warm" } };
        V5PictureAdvice Visual(string frame) => new() { Scene = "客厅", Role = "speaker", Frame = frame, Join = "direct", Motion = "none", FastMotion = false };
        session.Editorial = Plan(session, references, options,
            new V5ShotAdvice { Shot = "S01", Confidence = .95, ProtectedBox = [.3, .3, .7, .7], Visual = Visual("medium") },
            new V5ShotAdvice { Shot = "S02", Confidence = .95, ProtectedBox = [.3, .3, .7, .7], Visual = Visual("full") });
        // Luma .40 and .60 give a scene mean of .50, and warmth 0 and .2 a mean of .10.
        session.Editorial.PictureSamples = [
            new() { ShotId = references["S01"], Luma = .40, Warmth = 0, ExposureRange = .02, Motion = .05, Detail = .05, Image = "s01.jpg", Hash = new string('B', 64) },
            new() { ShotId = references["S02"], Luma = .60, Warmth = .2, ExposureRange = .02, Motion = .05, Detail = .05, Image = "s02.jpg", Hash = new string('C', 64) }];

        CompositionDocument document = V4ShortDramaProduction.BuildDocument(session);

        var clips = document.Project.Tracks.Single(track => track.Name == "短剧片段与原声").Clips;
        // The medium shot loses 6.5% a side, short of its protected box; the full shot keeps its frame.
        Assert.Equal((.065, .065, .065, .065), (clips[0].Frame!.Left, clips[0].Frame!.Top, clips[0].Frame!.Right, clips[0].Frame!.Bottom));
        Assert.Equal(0, clips[1].Frame!.Left + clips[1].Frame!.Top + clips[1].Frame!.Right + clips[1].Frame!.Bottom);
        // Brightness moves at most 0.035 towards the scene's mean; half the warmth gap, plus the warm look.
        Assert.Equal(.035, clips[0].Color!.Brightness, 6);
        Assert.Equal(-.035, clips[1].Color!.Brightness, 6);
        // Half of each .10 warmth gap is .05, so S01 gets +.05 and S02 -.05. Both .17 and .07
        // leave .12 added by the warm look.
        Assert.Equal(.17, clips[0].Color!.Warmth, 6);
        Assert.Equal(.07, clips[1].Color!.Warmth, 6);
    }

    [Fact]
    public async Task WideningShotsToTheirLinesKeepsTheWholePlanWithinTheCapacity()
    {
        var (session, _) = await TaskAsync();
        // Each of the two 3 s shots has a line running 0.5 s past its end; 6.6 s leaves room for one widening only.
        session.Sources.Single().Cues.AddRange([new CaptionCue { Start = 2.5, End = 3.5, Text = "你终于回来了" }, new CaptionCue { Start = 6.5, End = 7.5, Text = "这次我不会再走" }]);
        var notes = new List<string>();

        // Widening one shot by 0.5 s gives 6.5 s and widening both 7 s. The check accepts any
        // total from the untouched 6 s up to 6.6 s.
        V5MixEnhancements.ImproveBoundaries(session, 6.6, notes);

        Assert.InRange(session.Plan.Sum(id => session.Shots.Single(shot => shot.Id == id).Seconds), 6, 6.6);
        Assert.Contains("修齐1段", Assert.Single(notes));
    }

    [Fact]
    public void TheContentLanguageIsTakenOnlyWhenEveryEpisodeSpeaksIt()
    {
        V4ShortDramaSource Source(string text)
        {
            var source = new V4ShortDramaSource();
            source.Cues.Add(new CaptionCue { Start = 0, End = 3, Text = text });
            return source;
        }
        const string chinese = "你答应过我的事呢，那笔钱我早就还给你了，别再来找我";
        const string english = "You promised me that money would be back by Friday, and now you say it is gone";

        // A long English line is detected as "en", while a two-word line mixing scripts settles on
        // nothing and gives null.
        Assert.Equal("en", V5ContentLanguage.Detect(english));
        Assert.Null(V5ContentLanguage.Detect("OK 好的"));
        // Every source speaking Chinese gives "zh", while one English source among them leaves the
        // language unset.
        Assert.Equal("zh", V5ContentLanguage.Infer(new V4ShortDramaSession { Sources = [Source(chinese), Source(chinese)] }));
        Assert.Null(V5ContentLanguage.Infer(new V4ShortDramaSession { Sources = [Source(chinese), Source(english)] }));
    }

    [Fact]
    public async Task ARevisedNarrationScriptKeepsEachBridgesTimeAndRefusesTextTooLongForIt()
    {
        var (parent, references) = await TaskAsync();
        parent.NarrationRequested = true;
        parent.NarrationOptions = new();
        parent.Editorial = Plan(parent, references, new V5MixOptions());
        // 2.4 s of bridges in 6 s of shots: the 40% the options ask for.
        parent.AudioRebuild = new V4AutoMixNarrationResult { Transition = new V5TransitionNarrationResult { Windows = [
            new() { Id = "B01", Start = .5, End = 1.7, Text = "她在等", EvidenceShotIds = [references["S01"]] },
            new() { Id = "B02", Start = 3.5, End = 4.7, Text = "钱没了", EvidenceShotIds = [references["S02"]] }] } };
        // The target is a deep copy through JSON with its editorial plan and narration result
        // cleared, so whatever it holds afterwards comes from the revision.
        var target = JsonSerializer.Deserialize<V4ShortDramaSession>(JsonSerializer.Serialize(parent, JsonStore.Options), JsonStore.Options)!;
        target.Editorial = null;
        target.AudioRebuild = null;

        // The script marks each text with its bridge id in brackets, with a blank line between the
        // two.
        V4AutoMix.ApplyTransitionScriptRevision(parent, target, "[B01] 他开口\n\n[B02] 真相来了", "父任务.v4auto", null);

        Assert.Equal(["他开口", "真相来了"], V5TransitionNarration.ParseManualScript(parent, target.Editorial!.ManualScript!, parent.AudioRebuild.Transition.Windows));
        // The revision keeps each bridge's start and end, and PlanWindows on the target returns
        // the same times.
        Assert.Equal([(.5, 1.7), (3.5, 4.7)], target.Editorial.TransitionNarrationWindows!.Select(window => (window.Start, window.End)));
        Assert.Equal([(.5, 1.7), (3.5, 4.7)], V5TransitionNarration.PlanWindows(target).Select(window => (window.Start, window.End)));
        // Five characters cannot be spoken in a 1.2 s bridge.
        var error = Assert.Throws<IOException>(() => V5TransitionNarration.ParseManualScript(parent, "他终于开口\n真相来了", parent.AudioRebuild.Transition.Windows));
        Assert.StartsWith("B01的文字过长", error.Message);
    }

    [Fact]
    public async Task SavedCommonSettingsLoadBackWithoutTheEpisodeConfirmationAndAForeignOneIsRefused()
    {
        string file = Path.Combine(folder, "common-mix-preferences.json");
        // Presets[1] as created, with the episode confirmation forced on before saving.
        var chosen = V5CommonWorkflow.Create(V5CommonWorkflow.Presets[1]);
        chosen.EpisodesConfirmed = true;
        await JsonStore.SaveAsync(file, chosen, CancellationToken.None);

        var loaded = V5CommonWorkflow.Load(file);

        // Target 90 s, narration audio, a 40% ratio and the auto-female voice come back as saved.
        Assert.Equal((90, "narration", .40, "auto-female"), (loaded.TargetSeconds, loaded.AudioMode, loaded.NarrationOptions!.Ratio, loaded.NarrationOptions.VoiceId));
        // The confirmation is not carried over, so each new task must confirm its episodes again.
        Assert.False(loaded.EpisodesConfirmed);
        // A missing file yields the default workflow, whose target is 65 s.
        Assert.Equal(65, V5CommonWorkflow.Load(Path.Combine(folder, "none.json")).TargetSeconds);
        chosen.VisualMode = "illustrated";
        await JsonStore.SaveAsync(file, chosen, CancellationToken.None);
        // Saving with VisualMode "illustrated" makes the same file unloadable, and Load throws
        // IOException.
        Assert.Throws<IOException>(() => V5CommonWorkflow.Load(file));
    }

    [Fact]
    public void AFailureIsQueuedOnceAsAFixedSummaryWithoutItsOwnText()
    {
        string logs = Path.Combine(folder, "诊断");
        var at = new DateTimeOffset(2026, 3, 1, 8, 30, 0, TimeSpan.FromHours(8));
        // The clock delegate fixes the event time, and runWorker is false so the queue file is
        // read as Record left it.
        var service = new V5DiagnosticService(logs, () => at, runWorker: false);
        // A 429 failure whose message text must not reach the queue.
        var failure = new HttpRequestException("token sk-secret refused", null, System.Net.HttpStatusCode.TooManyRequests);
        var task = Guid.NewGuid();

        // The first record carries the task id and source number 3. Recording the same failure
        // again without them returns the same id.
        string id = service.Record(failure, new V5DiagnosticContext("speech", "分析素材", task, 3));

        Assert.Equal(id, service.Record(failure, new V5DiagnosticContext("speech", "分析素材")));
        string queue = File.ReadAllText(Path.Combine(logs, "queue.json"));
        Assert.DoesNotContain("sk-secret", queue);
        var entry = Assert.Single(JsonDocument.Parse(queue).RootElement.EnumerateArray());
        var saved = entry.GetProperty("Event");
        // The event holds the code "rate-limit" for status 429, the stage "analysis", the source
        // number, and the task id in 32-digit "N" form.
        Assert.Equal((id, "rate-limit", "analysis", 429, 3, task.ToString("N")), (saved.GetProperty("event_id").GetString(), saved.GetProperty("error_code").GetString(),
            saved.GetProperty("stage").GetString(), saved.GetProperty("http_status").GetInt32(), saved.GetProperty("source_number").GetInt32(), saved.GetProperty("task_id").GetString()));
        Assert.Equal(at.UtcDateTime, saved.GetProperty("occurred_at").GetDateTimeOffset().UtcDateTime);
        // Signed out, it stays on this machine; a new start reads it back.
        Assert.Equal("仅保存在本机", entry.GetProperty("Status").GetString());
        Assert.Equal("服务请求受到限流，请稍后核对原任务状态。", new V5DiagnosticService(logs, runWorker: false).GetSnapshot(id)!.Summary);
    }
}
