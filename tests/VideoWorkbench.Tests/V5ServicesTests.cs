using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class V5ServicesTests
{
    private static string Envelope(string content) =>
        JsonSerializer.Serialize(new { choices = new[] { new { message = new { content }, finish_reason = "stop" } } });

    [Fact]
    public void ModelJsonReadsTheFencedObjectOfAnArkReplyAndABareObject()
    {
        JsonElement fenced = V5ModelJson.Content(Envelope("```json\n{\"order\":[\"S02\",\"S01\"]}\n```"));
        JsonElement bare = V5ModelJson.Content("{\"bridges\":[]}");

        Assert.Equal("S02", fenced.GetProperty("order")[0].GetString());
        Assert.Equal(JsonValueKind.Array, bare.GetProperty("bridges").ValueKind);
    }

    [Fact]
    public void EditorialReplyReadsVisualAdviceConservativelyAndSurvivesARoundTrip()
    {
        string raw = Envelope("{\"order\":[\"S01\",\"S02\"],\"shots\":["
            + "{\"shot\":\"S01\",\"hookScore\":70,\"visual\":{\"scene\":\"客厅\",\"role\":\"speaker\",\"frame\":\"medium\"}},"
            + "{\"shot\":\"S02\",\"visual\":{\"scene\":\"街道\",\"role\":5}}],\"titles\":[\"真相\"]}");

        V5EditorialReply reply = V5MixEnhancements.ParseReply(raw);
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
        var error = Assert.Throws<IOException>(() => V5MixEnhancements.ParseReply(Envelope("剧情很精彩")));

        Assert.Contains("不自动重新收费", error.Message);
    }

    [Fact]
    public void OnlySwitchesThatNeedTheCloudAnswerCallIt()
    {
        var local = new V5MixOptions { Rhythm = true, LocalRevision = true, HistoryComparison = true, Picture = new() { QualityChecks = true, Look = "warm" } };
        var vision = new V5MixOptions { Picture = new() { MatchColor = true } };

        Assert.False(local.NeedsSemantic);
        Assert.True(vision.NeedsSemantic);
    }

    [Fact]
    public void AnUnknownLookIsRefused()
    {
        Assert.Throws<IOException>(() => new V5PictureOptions { Look = "vivid" }.Validate());
    }

    [Fact]
    public void WeakShotRepairIsCappedAtTwentySecondsOrThirtyPercent()
    {
        Assert.Equal(20, V5PictureRestore.MaximumSeconds(120));
        Assert.Equal(9, V5PictureRestore.MaximumSeconds(30), 6);
    }

    [Fact]
    public void OnlyTheAccountServersRelayIsAPublicMediaAddress()
    {
        string id = new string('a', 40) + "_-Z";
        VolcMediaKitClient.ValidatePublicUrl(AccountClient.Server + "api/media-relay/" + id + ".mp3");

        Assert.Throws<IOException>(() => VolcMediaKitClient.ValidatePublicUrl("https://files.example/api/media-relay/" + id + ".mp3"));
        Assert.Throws<IOException>(() => VolcMediaKitClient.ValidatePublicUrl(AccountClient.Server + "api/media-relay/" + id + ".wav"));
    }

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

        V5EditorialReply normalized = V5MixEnhancements.NormalizeEvidence(session, references, reply, notes);

        Assert.Equal("你答应过我的事呢", normalized.Shots!.Single(value => value.Shot == "S01").Quote);
        Assert.Equal("", normalized.Shots!.Single(value => value.Shot == "S02").Quote);
        Assert.Contains(notes, note => note.StartsWith("关键台词：1条", StringComparison.Ordinal));
    }

    [Fact]
    public void TheSuggestedOrderIsAppliedOnlyWithCoherenceAndNarration()
    {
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

        Assert.Equal(narrated.References["S02"], narrated.AppliedOrder[0]);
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

    internal MediaKitService Service => started;

    [ModuleInitializer]
    internal static void Start()
    {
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
        service = standIn.Service;
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        StudioStorage.TestRoot = Path.Combine(folder, "studio");
        V4ShortDramaProduction.Root = Path.Combine(folder, "短剧");
        AiAccountSetup.Save(AiService.MediaKit, "mediakit-standin-key-01");
    }

    public void Dispose()
    {
        CredentialStore.TestFile = null;
        StudioStorage.TestRoot = null;
        V4ShortDramaProduction.Root = root;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private Task<V4AutoMixJob> JobAsync(VideoInfo video) => V4AutoMix.CreateAsync([video.Path],
        new V4AutoMixOptions { AudioMode = "original", MixStrategy = "random", Delivery = new() { EraseOriginalSubtitles = true, NarrationCaptions = false } },
        _ => { }, CancellationToken.None);

    [Fact]
    public async Task AOneClickRunWithSubtitleEraseEndsAtTheRelaysRefusalBeforeAnySubmission()
    {
        var job = await JobAsync(await TestMedia.VideoAsync(folder, "第1集.mp4", 40));
        int before = service.Requests.Count;

        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => V4AutoMix.RunAsync(job, _ => { }, CancellationToken.None));

        Assert.Equal("请先登录账号。", error.Message);
        Assert.Equal(before, service.Requests.Count);
        Assert.Empty(Directory.GetFiles(job.Session.Folder, "任务收据.dpapi", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task SubtitleEraseRebuildsTheLowerBandAndKeepsPictureSizeAndSound()
    {
        var job = await JobAsync(await TestMedia.VideoAsync(folder, "第1集.mp4", 40));
        var clip = await TestMedia.VideoAsync(folder, "候选.mp4", 4);
        var client = new VolcMediaKitClient(upload: Relay) { PollInterval = TimeSpan.FromMilliseconds(200) };

        var result = await V5Delivery.PrepareAsync(job, clip.Path, _ => { }, CancellationToken.None, client);

        var cleaned = result!.Cleaned!;
        Assert.Equal("erase-video-subtitle-pro", cleaned.ToolName);
        Assert.Equal(cleaned.Path, result.OutputPath);
        Assert.Equal(await ProjectTransport.HashAsync(clip.Path, CancellationToken.None), cleaned.SourceHash);
        Assert.Equal((clip.Width, clip.Height, clip.AudioTracks), (result.OutputInfo!.Width, result.OutputInfo.Height, result.OutputInfo.AudioTracks));
        Assert.InRange(result.OutputInfo.Duration, clip.Duration - .15, clip.Duration + .15);
        // The picture above the band is the source's; the band itself is rebuilt.
        Assert.InRange(await PsnrAsync(clip.Path, cleaned.Path, "crop=iw:ih*4/5:0:0"), 30, double.PositiveInfinity);
        Assert.InRange(await PsnrAsync(clip.Path, cleaned.Path, "crop=iw:ih/5:0:ih*4/5"), 0, 24);
        // A second call on the same receipt reuses the result: nothing is submitted again.
        int submissions = service.Requests.Count(line => line == "POST /api/v1/tasks");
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

        var lost = await Assert.ThrowsAsync<MediaKitConnectionException>(() => new VolcMediaKitClient(upload: Relay, http: new HttpClient(new AnswerLost()))
            .ProcessAsync(VolcMediaKitTool.SubtitleErasePro, clip.Path, task, _ => { }, CancellationToken.None));
        var again = await Assert.ThrowsAsync<IOException>(() => new VolcMediaKitClient(upload: Relay)
            .ProcessAsync(VolcMediaKitTool.SubtitleErasePro, clip.Path, task, _ => { }, CancellationToken.None));

        Assert.Equal("inference", lost.Operation);
        Assert.Contains("是否受理尚未确认", again.Message);
        Assert.Equal(before + 1, service.Requests.Count(line => line == "POST /api/v1/tasks"));
    }

    // The relay (the licence server) refuses here: the file goes to the stand-in under a relay
    // address of the program's own form.
    private Task<(string Id, string Url)> Relay(string path, CancellationToken token)
    {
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
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-nostdin", "-i", first, "-i", second, "-lavfi", $"[0:v]{crop}[a];[1:v]{crop}[b];[a][b]psnr", "-f", "null", "-"], onLine: lines.Add);
        var average = lines.Select(line => Regex.Match(line, @"average:([0-9.]+|inf)")).Last(match => match.Success).Groups[1].Value;
        return average == "inf" ? double.PositiveInfinity : double.Parse(average, CultureInfo.InvariantCulture);
    }
}
