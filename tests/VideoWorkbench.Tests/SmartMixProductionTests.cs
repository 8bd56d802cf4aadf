/*
 * Runs smart mix from options to finished video, with the two class fixtures in place. The
 * constructor points the credential store at a file in this test's folder and saves keys for both
 * AI services non-interactively, so the production calls can run without prompting. The first test
 * prepares one job from a two-sentence script over a red and a blue clip. It checks the picture
 * order and cue timing in the job's document, then exports and probes the video. The second test
 * fills the options the way the rewrite window does, and checks that Validate(false) accepts them
 * while Validate(true) throws.
 */
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// Smart mix as its dialog runs it: the pictures matched to each sentence by the 典名 stand-in, the
/// narration spoken in a MiniMax voice by the MiniMax stand-in, then the finished video.
/// </summary>
[Collection("StudioStorage")]
public sealed class SmartMixProductionTests : IClassFixture<TornerexStandInFixture>, IClassFixture<MiniMaxStandIn>, IDisposable
{
    private readonly string folder = TestMedia.Folder("smart-mix");

    public SmartMixProductionTests()
    {
        // Set before the two Save calls, so both keys are stored against this per-test file path.
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        // Turned off before saving, so Save runs without asking the user anything.
        AiAccountSetup.Interactive = false;
        AiAccountSetup.Save(AiService.Tornerex, "sk-standin-smartmix");
        AiAccountSetup.Save(AiService.MiniMax, "sk-minimax-standin-smartmix");
    }

    public void Dispose()
    {
        // Resetting to null undoes the constructor's redirect for later tests. The StudioStorage
        // collection runs its classes one at a time, so no other test sees this static setting
        // mid-run.
        CredentialStore.TestFile = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Makes a 6-second 640x360 solid-colour clip at 25 fps with a sine tone from ffmpeg's lavfi
    /// sources, then probes it into the VideoInfo that SmartMixOptions.Materials holds.
    /// </summary>
    private async Task<VideoInfo> ClipAsync(string name, string colour)
    {
        var path = Path.Combine(folder, name);
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", $"color=c={colour}:s=640x360:r=25:d=6",
            "-f", "lavfi", "-i", "sine=d=6", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    [Fact]
    public async Task EachSentenceIsShownOverTheClipThatMatchesItAndTheVideoCarriesTheNarration()
    {
        var red = await ClipAsync("红.mp4", "red");
        var blue = await ClipAsync("蓝.mp4", "blue");
        // Copies = 1 is why exactly one job is expected back. Sampling 6 matches the six-second
        // clips.
        var options = new SmartMixOptions
        {
            Inputs = [new SmartMixInput { Name = "海与灯", Text = "蓝色的海。红色的灯。" }], SavedScriptInputs = [], SavedAudioInputs = [],
            Materials = [red, blue], ExcludedRanges = [], ReuseReferences = [], Copies = 1, Sampling = 6,
            VisualMatchProvider = "tornerex", VisualMatchModel = "qwen3.5-plus",
            Speech = new DubbingOptions { Voice = new("voice_standin_mix", "我的声音 · 克隆", true), RequireRewrite = false, Denoise = false, Reverb = false, Speed = 1 },
            Captions = new CaptionSettings(), Ratio = "16:9", OriginalVolume = 0, VoiceVolume = 1, MusicVolume = .3, Music = "", Output = Path.Combine(folder, "成片")
        };
        var task = Path.Combine(folder, "任务");

        // PrepareAsync stops short of rendering: the job comes back 待检查, and only ExportVideoAsync
        // later moves it to 已生成.
        var session = await SmartMixProduction.PrepareAsync(options, task, _ => { }, CancellationToken.None);

        var job = Assert.Single(session.Jobs);
        Assert.Equal("待检查", job.State);
        var document = await SmartMixProduction.ReadDocumentAsync(job);
        // Only tracks that are not AudioOnly hold pictures. Ordering by At puts them in timeline
        // order, so index 1 is the second sentence's picture.
        var pictures = document.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips).OrderBy(clip => clip.At).ToList();
        var narration = session.Narrations.Single();
        // The sea is blue and the lamp is red; each picture starts with its sentence.
        Assert.Equal([blue.Path, red.Path], pictures.Select(clip => clip.Source));
        Assert.Equal(["蓝色的海。", "红色的灯。"], narration.Cues.Select(cue => cue.Text));
        // The second picture must start within 0.05 s of the second sentence's cue.
        Assert.Equal(narration.Cues[1].Start, pictures[1].At, .05);
        // The project lasts as long as the narration, not the 12 s of material.
        Assert.Equal(narration.Info.Duration, document.Project.Duration, .05);

        await SmartMixProduction.ExportVideoAsync(session, job, task, _ => { }, CancellationToken.None, 360);

        Assert.Equal("已生成", job.State);
        var video = await new Transcoder().ProbeAsync(job.Video, CancellationToken.None);
        Assert.True(video.AudioTracks > 0);
        // The exported file gets a wider 0.15 s tolerance than the 0.05 s used on the document.
        Assert.Equal(narration.Info.Duration, video.Duration, .15);
    }

    [Fact]
    public void ScriptsSentFromRewritingMakeATaskThatPassesBeforeAnyPictureIsAdded()
    {
        // As the rewrite window saves a smart mix task: only the scripts, the pictures already in
        // the document, the canvas and the saved voice are set; everything else is a new task's.
        var source = new CompositionDocument();
        var settings = TornerexSettings.Load();
        // If no catalogue voice matches the saved one, FirstOrDefault gives a default tuple whose
        // Item1 and Item2 are null, and the ?? fallbacks below supply the voice.
        var voice = TornerexCatalog.Voices.FirstOrDefault(item => item.Item1 == settings.Voice);
        var options = new SmartMixOptions
        {
            Inputs = [new SmartMixInput { Id = Guid.NewGuid(), Name = "改写 1", Text = "蓝色的海。红色的灯。" }],
            Materials = source.Library.Where(item => item.Kind != MediaKind.Audio).ToList(),
            Ratio = source.AspectRatio == "source" ? "9:16" : source.AspectRatio,
            Speech = new DubbingOptions
            {
                Model = settings.SpeechModel,
                Voice = new DubbingVoice(voice.Item1 ?? "male-qn-qingse", voice.Item2 ?? "清澈男声", false),
                RequireRewrite = false, Denoise = false, Reverb = false, Speed = 1
            }
        };

        // Validate(false) must accept the options as the rewrite window saves them; the stricter
        // Validate(true) must throw ArgumentException for the same options.
        options.Validate(false);

        Assert.Throws<ArgumentException>(() => options.Validate(true));
    }
}
