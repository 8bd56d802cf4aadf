using System.Text.Json;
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
