using VideoWorkbench.Stubs;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Starts the MiniMax stand-in once and points VIDEOWORKBENCH_MINIMAX_BASE at it. MiniMaxAudioClient reads its
/// address once, so the stand-in starts when the test assembly loads, before any test touches the client.
/// </summary>
public sealed class MiniMaxStandIn
{
    private static MiniMaxService started = null!;

    internal MiniMaxService Service => started;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Start()
    {
        started = MiniMaxService.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("VIDEOWORKBENCH_MINIMAX_BASE", started.ApiBase);
    }
}

/// <summary>
/// The jobs that speak through MiniMax, against the stand-in: a dubbing sentence in a MiniMax voice,
/// a voice clone, multi-role dubbing, the one-click narration spoken sentence by sentence, and role
/// and caption recognition. The key is saved in a credential file of the test's own.
/// </summary>
[Collection("StudioStorage")]
public sealed class MiniMaxJobsTests : IClassFixture<MiniMaxStandIn>, IDisposable
{
    private readonly MiniMaxService service;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "minimax-jobs-" + Guid.NewGuid().ToString("N"));

    public MiniMaxJobsTests(MiniMaxStandIn standIn)
    {
        service = standIn.Service;
        Directory.CreateDirectory(folder);
        StudioStorage.TestRoot = Path.Combine(folder, "studio");
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        AiAccountSetup.Interactive = false;
        AiAccountSetup.Save(AiService.MiniMax, "sk-minimax-standin-key");
    }

    public void Dispose()
    {
        StudioStorage.TestRoot = null;
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private async Task<VideoInfo> VideoAsync(double seconds)
    {
        var path = Path.Combine(folder, "原片.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc2=size=320x240:rate=25:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=frequency=220:duration={seconds}", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    private static CompositionProject Project(VideoInfo info) => new() { Tracks = [new CompositionTrack { Clips = [new CompositionClip(Guid.NewGuid(), info.Path, info, 0, 0, info.Duration)] }] };

    [Fact]
    public async Task DubbingSentenceInAMiniMaxVoiceIsSpokenTrimmedAndLoudnessNormalized()
    {
        var info = await VideoAsync(8);
        var project = new DubbingProject { Original = Project(info), Folder = Path.Combine(folder, "配音"), Options = new DubbingOptions { Voice = new("voice_standin_dub1", "我的声音 · 克隆", true), Speed = 1 } };
        var sentence = new DubbingSentence { Text = "今天我们一起看看这部短剧。" };
        project.Sentences.Add(sentence);

        await DubbingProduction.GenerateSentenceAsync(project, sentence, new DubbingSpeech(), CancellationToken.None);

        Assert.Equal("已生成", sentence.State);
        var raw = await new Transcoder().ProbeAsync(sentence.RawFile!, CancellationToken.None);
        var processed = await new Transcoder().ProbeAsync(sentence.AudioFile!, CancellationToken.None);
        Assert.Equal((MediaKind.Audio, "pcm_s16le"), (raw.Kind, raw.Codec));
        Assert.Equal(MediaKind.Audio, processed.Kind);
        // The pause the speech ends with after "。" is cut away; the words stay.
        Assert.InRange(sentence.Duration, 1, raw.Duration - .05);
        Assert.Contains("/v1/t2a_v2", service.Requests);
    }

    [Fact]
    public async Task VoiceCloneUploadsTheSampleCreatesTheVoiceAndSpeaksThePreview()
    {
        // A source with a voice-like sound for 12 s: the clone dialog's steps, in its order.
        var source = Path.Combine(folder, "声音来源.wav");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "sine=frequency=180:duration=14", "-c:a", "pcm_s16le", source]);
        var client = new MiniMaxAudioClient(AiAccountSetup.Key(AiService.MiniMax));
        var voice = new ClonedVoice { Name = "测试声音", SampleFile = await DubbingProduction.CloneSampleAsync(source, 1, 12, Path.Combine(folder, "克隆样本"), CancellationToken.None) };

        voice.FileId = await client.UploadAsync(voice.SampleFile, CancellationToken.None);
        Assert.False(await client.ExistsAsync(voice.Id, CancellationToken.None));
        await client.CloneAsync(voice, CancellationToken.None);
        var preview = Path.Combine(folder, "试听_" + voice.Id + ".wav");
        await client.SpeakAsync(new DubbingOptions { Voice = new(voice.Id, voice.Name, true), Speed = 1 }, "你好，这是我的声音试听。", preview, CancellationToken.None);

        Assert.True(voice.FileId > 0);
        Assert.True(await client.ExistsAsync(voice.Id, CancellationToken.None));
        var heard = await new Transcoder().ProbeAsync(preview, CancellationToken.None);
        Assert.Equal(MediaKind.Audio, heard.Kind);
        Assert.InRange(heard.Duration, .5, 10);
        // A second voice under the same id is refused in MiniMax's own form.
        await Assert.ThrowsAsync<MiniMaxApiException>(() => client.CloneAsync(voice, CancellationToken.None));
    }

    [Fact]
    public async Task MultiRoleDubbingPutsEachRolesLinesOnItsOwnTrackAtTheLineStart()
    {
        var info = await VideoAsync(12);
        var task = new MultiRoleTask
        {
            Original = Project(info), Folder = Path.Combine(folder, "多角色"),
            Options = new DubbingOptions { RequireRewrite = false, Speed = 1.05 },
            Roles = [new RoleVoice { Name = "小明", Voice = new("voice_standin_ming", "小明 · 克隆", true) }, new RoleVoice { Name = "小红", Voice = new("voice_standin_hong", "小红 · 克隆", true) }],
            Lines = [new RoleLine { Text = "你去哪儿了？", Role = "小明", Start = .5, End = 4.5 }, new RoleLine { Text = "我回家了。", Role = "小红", Start = 5.5, End = 9.5 }]
        };

        var result = await MultiRoleProduction.GenerateAsync(task, new DubbingSpeech(), _ => { }, CancellationToken.None);

        var voices = result.Tracks.Where(track => result.DubbingTracks.Contains(track.Id)).ToList();
        Assert.Equal(["配音 · 小明", "配音 · 小红"], voices.Select(track => track.Name));
        Assert.Equal(.5, voices[0].Clips.Single().At, 3);
        Assert.Equal(5.5, voices[1].Clips.Single().At, 3);
        Assert.All(task.Lines, line => Assert.Equal("已生成", line.State));
        Assert.All(task.Lines, line => Assert.InRange(line.Duration, .3, line.End - line.Start + .05));
        Assert.Equal(["小明", "小红"], result.Captions.Cues.Select(cue => cue.Speaker));
        Assert.All(result.Tracks.Where(track => !result.DubbingTracks.Contains(track.Id)), track => Assert.True(track.Muted));
    }

    [Fact]
    public async Task AOneClickNarrationRevisedOnThisMachineIsSpokenSentenceBySentenceAndMixed()
    {
        // A task whose 8 s shot has a line of dialogue, revised with the user's own script: the
        // narration step speaks it a sentence at a time through MiniMax and lays it over new music.
        var root = V4ShortDramaProduction.Root;
        V4ShortDramaProduction.Root = Path.Combine(folder, "短剧");
        try
        {
            var info = await VideoAsync(8);
            var session = await V4ShortDramaProduction.CreateAsync(Path.Combine(folder, "任务"));
            await V4ShortDramaProduction.ImportAsync(session, [info.Path], _ => { }, CancellationToken.None);
            var source = session.Sources.Single();
            source.Cues.Add(new CaptionCue { Text = "你终于回来了。", Start = 1, End = 3, TimingSource = "speech" });
            var shot = V4ShortDramaProduction.AddShot(session, source.Id, 0, 8, "重逢");
            session.Plan = [shot.Id];
            session.Editorial = new V5EditorialPlan
            {
                Options = new V5MixOptions { LocalRevision = true }, InputHash = new string('a', 64), RawHash = new string('b', 64),
                AppliedOrder = [shot.Id], References = new() { ["S01"] = shot.Id }, ManualScript = "多年以后他回到家乡。母亲一眼就认出了他。"
            };
            await session.SaveAsync();
            var recipe = new V4AutoMixRecipe { Revision = "4.0.7", UpdatedAt = DateTimeOffset.UtcNow };
            var before = service.Requests.Count(path => path == "/v1/t2a_v2");

            var result = await V4AutoMixNarration.PrepareAsync(session, recipe, _ => { }, CancellationToken.None);

            Assert.Equal("已完成", result.State);
            Assert.Equal(before + 2, service.Requests.Count(path => path == "/v1/t2a_v2"));
            // The spoken script is fitted to the 8 s cut (sped up when longer), never cut short.
            Assert.InRange(result.VoiceInfo.Duration, 8 * .6, 8.001);
            Assert.InRange(result.MixedInfo!.Duration, 7.9, 8.1);
        }
        finally { V4ShortDramaProduction.Root = root; }
    }

    /// <summary>
    /// A V4 task on an 8 s original where a low voice speaks 0.3–2 s and 5.5–7 s and a high one 3–4.5 s, silence
    /// around them.
    /// </summary>
    private async Task<V4Session> TwoVoicesAsync()
    {
        var path = Path.Combine(folder, "两人对白.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=8",
            "-f", "lavfi", "-i", "aevalsrc=0.5*sin(2*PI*(180+260*between(t\\,3\\,4.5))*t)*(between(t\\,0.3\\,2)+between(t\\,3\\,4.5)+between(t\\,5.5\\,7)):s=48000:d=8",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        var session = await V4Session.ImportAsync(path, CancellationToken.None);
        session.EnableCharacter = false;
        return session;
    }

    [Fact]
    public async Task RoleRecognitionGivesEachVoiceItsRoleAndEachStretchOfSpeechItsLine()
    {
        var root = V4Session.Root;
        V4Session.Root = Path.Combine(folder, "V4");
        try
        {
            var session = await TwoVoicesAsync();

            var roles = await V4RoleVoices.RecognizeAsync(session, _ => { }, CancellationToken.None);

            Assert.Equal(["角色1", "角色2"], roles.Roles.Select(role => role.Name));
            Assert.Equal(["角色1", "角色2", "角色1"], roles.Lines.Select(line => line.Role));
            Assert.InRange(roles.Lines[1].Start, 2.9, 3.2);
            Assert.InRange(roles.Lines[1].End, 4.4, 4.7);
            // A fresh recognition waits for the user to listen and confirm.
            Assert.False(roles.Enabled || roles.Confirmed || roles.RecognitionPending);
        }
        finally { V4Session.Root = root; }
    }

    [Fact]
    public async Task CaptionRecognitionOfTheOriginalSoundTimesOneCuePerStretchOfSpeech()
    {
        var root = V4Session.Root;
        V4Session.Root = Path.Combine(folder, "V4");
        try
        {
            var session = await TwoVoicesAsync();
            // Captions for the original sound, kept as it is.
            session.EnableVoice = false;

            var captions = await V4Captions.RecognizeAsync(session, _ => { }, CancellationToken.None);

            Assert.Equal(["片段1", "片段2", "片段3"], captions.Settings.Cues.Select(cue => cue.Text));
            Assert.InRange(captions.Settings.Cues[2].Start, 5.4, 5.7);
            Assert.InRange(captions.Settings.Cues[2].End, 6.9, 7.2);
            Assert.Equal(("original", false, false), (captions.RecognitionSource, captions.RecognitionPending, captions.Confirmed));
        }
        finally { V4Session.Root = root; }
    }
}
