using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>
/// The jobs that run the local helpers: the Python helper AdvancedRuntime starts (its stand-ins from
/// stubs/Advanced sit in the output's Advanced folder) and the local recogniser whisper-cli (its
/// stand-in stubs/whisper-cli.py sits in the output's stand-ins folder).
/// </summary>
public sealed class LocalHelperTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "local-helper-" + Guid.NewGuid().ToString("N"));

    static LocalHelperTests()
    {
        // AdvancedRuntime.Root lies in the local application data folder, which XDG_DATA_HOME moves
        // to a folder of the test's own; this machine's Python 3 is the prepared runtime there.
        // The folder must exist: a missing one makes the local application data folder "".
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "local-helper-data-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var interpreter = ProcessRunner.RunAsync("python3", ["-c", "import sys; print(sys.executable)"]).GetAwaiter().GetResult().Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(AdvancedRuntime.Python)!);
        File.CreateSymbolicLink(AdvancedRuntime.Python, interpreter);
    }

    public LocalHelperTests() => Directory.CreateDirectory(folder);

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// 7.5 s of "speech": tones of 1.5 s with 1 s of silence between them, 220 Hz, 660 Hz, 220 Hz.
    /// </summary>
    private async Task<VideoInfo> VoiceAsync()
    {
        var path = Path.Combine(folder, "人声.wav");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i",
            @"aevalsrc=if(lt(mod(t\,2.5)\,1.5)\,0.5*sin(2*PI*if(lt(mod(t\,5)\,2.5)\,220\,660)*t)\,0):s=48000:d=7.5", "-ac", "1", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    private static CompositionProject Project(VideoInfo voice) => new()
    {
        Tracks = [new CompositionTrack { Name = "人声", AudioOnly = true, Clips = [new CompositionClip(Guid.NewGuid(), voice.Path, voice, 0, 0, voice.Duration, false)] }]
    };

    [Fact]
    public async Task PauseRemovalCutsTheInnerPausesAndKeepsABreathOnEachSide()
    {
        var project = Project(await VoiceAsync());
        var windows = await CreatorProduction.PausesAsync(project, project.Tracks[0].Id, .3, .6, folder, _ => { }, CancellationToken.None);
        // The two silences inside are found; the silence at the end is the tail and stays.
        Assert.Equal(2, windows.Count);
        Assert.Equal(1.65, windows[0].Start, 2);
        Assert.Equal(2.35, windows[0].End, 2);
        var shorter = CreatorProduction.RemovePauses(project, windows);
        // Each window shrinks inward to whole frames at 30 per second, so it cuts up to two frames less.
        var cut = project.Duration - windows.Sum(w => w.Seconds);
        Assert.InRange(shorter.Duration, cut, cut + windows.Count * 2d / 30);
    }

    [Fact]
    public async Task SpeakerSeparationGivesTheRolesByVoice()
    {
        var voice = await VoiceAsync();
        var project = Project(voice);
        project.Captions.Cues = [new CaptionCue { Text = "第一句", Start = 0, End = 1.5 }, new CaptionCue { Text = "第二句", Start = 2.5, End = 4 }, new CaptionCue { Text = "第三句", Start = 5, End = 6.5 }];
        var task = new MultiRoleTask { Original = project, Folder = Path.Combine(folder, "多角色") };
        await MultiRoleProduction.RecognizeRolesAsync(task, true, _ => { }, CancellationToken.None);
        // The low voice speaks first and last, the high voice in between.
        Assert.Equal(new[] { "说话人1", "说话人2", "说话人1" }, task.Lines.Select(line => line.Role));
        Assert.Equal(2, task.Roles.Count);
    }

    [Fact]
    public async Task LocalMediaSearchRanksThePicturesOfTheNamedColourFirst()
    {
        // Two 4 s clips, red and blue, and a green picture, imported into the document.
        var library = new List<VideoInfo>();
        foreach (var (name, colour, image) in new[] { ("街道.mp4", "red", false), ("海边.mp4", "blue", false), ("草地.png", "green", true) })
        {
            var path = Path.Combine(folder, name);
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, image
                ? ["-v", "error", "-y", "-f", "lavfi", "-i", $"color={colour}:s=160x120", "-frames:v", "1", path]
                : ["-v", "error", "-y", "-f", "lavfi", "-i", $"color={colour}:s=160x120:d=4", "-c:v", "libx264", "-pix_fmt", "yuv420p", path]);
            library.Add(await new Transcoder().ProbeAsync(path, CancellationToken.None));
        }
        var document = new CompositionDocument { Library = library };
        // As the search window starts a new local task.
        var options = new MediaSearchOptions { Query = "蓝色的海面", Interval = 3 };
        var found = await CreatorProduction.SearchAsync(document, options.Query, options.Interval, Path.Combine(folder, "查找"), _ => { }, CancellationToken.None,
            TornerexVisualSearch.SettingsFor(options.Provider, options.Model));
        // Each clip is cut into two 2 s ranges, the picture is one 5 s range; the blue ones lead.
        Assert.Equal(5, found.Count);
        Assert.All(found.Take(2), match => Assert.Equal(library[1].Path, match.Source));
        Assert.Equal(new[] { (0d, 2d), (2d, 4d) }, found.Take(2).Select(match => (match.Start, match.End)).Order());
        Assert.True(found[1].Score > found[2].Score);
        Assert.All(found, match => Assert.True(File.Exists(match.Picture)));
    }

    [Fact]
    public async Task LocalRecognitionGivesOneCaptionForEachStretchOfSpeech()
    {
        var voice = await VoiceAsync();
        LocalSpeech.TestRoot = Path.Combine(folder, "local-speech");
        var work = Path.Combine(LocalSpeech.Root, "recognition_test");
        Directory.CreateDirectory(work);
        var exe = Path.Combine(work, "whisper-cli.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "stand-ins", "whisper-cli.exe"), exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The audio and the recogniser's arguments as LocalSpeech.RecognizeAsync passes them.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", voice.Path, "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", Path.Combine(work, "input.wav")], work);
        var stages = new List<string>();
        await ProcessRunner.RunAsync(exe, ["-m", "ggml-base.bin", "-f", "input.wav", "-l", "zh", "-t", "2", "-ng", "-ml", "1", "-sow", "-ojf", "-of", "recognized", "-pp"], work, CancellationToken.None,
            line => { if (line.Contains("progress", StringComparison.OrdinalIgnoreCase)) stages.Add(line); });
        var cues = LocalSpeech.Parse(await File.ReadAllTextAsync(Path.Combine(work, "recognized.json")), voice.Duration);
        Assert.Equal(new[] { (0d, 1.5d), (2.5d, 4d), (5d, 6.5d) }, cues.Select(cue => (Math.Round(cue.Start, 1), Math.Round(cue.End, 1))));
        Assert.All(cues, cue => Assert.Equal("whisper", cue.TimingSource));
        Assert.NotEmpty(stages);
    }
}
