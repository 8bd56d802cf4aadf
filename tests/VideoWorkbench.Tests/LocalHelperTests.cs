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

    /// <summary>Bytes ffmpeg decodes from the file with the given output options (raw pictures or samples).</summary>
    private async Task<byte[]> DecodeAsync(string path, params string[] output)
    {
        var raw = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".raw");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", path, .. output, raw]);
        return await File.ReadAllBytesAsync(raw);
    }

    /// <summary>A 3 s video of a red figure standing in the middle of a blue picture, with a tone.</summary>
    private async Task<VideoInfo> FigureAsync()
    {
        var path = Path.Combine(folder, "人物.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "color=c=blue:s=320x240:r=25:d=3",
            "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:d=3", "-vf", "drawbox=x=140:y=60:w=40:h=120:color=red:t=fill",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    private static CompositionProject VideoProject(VideoInfo video)
    {
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 0, 0, video.Duration));
        return project;
    }

    [Fact]
    public async Task PreciseAlignmentFitsEachCaptionAndItsWordsToTheVoice()
    {
        var project = Project(await VoiceAsync());
        project.Captions.Cues = [new CaptionCue { Text = "第一句话", Start = 0, End = 2.4 }, new CaptionCue { Text = "第二句", Start = 2.4, End = 4.9 }, new CaptionCue { Text = "OK 三", Start = 4.9, End = 7.4 }];
        // The request as the dialog's alignment sends it.
        var audio = await AdvancedProduction.AudioAsync(project, Path.Combine(folder, "精确对齐"), CancellationToken.None);
        var result = await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "align", ["audio"] = audio, ["language"] = "zh", ["speakers"] = 0,
            ["cues"] = CaptionTiming.Project(project).Select(c => new { id = c.Cue.Id, text = c.Cue.Text, start = c.Start, end = c.End }).ToArray() }, Path.Combine(folder, "精确对齐"), _ => { }, CancellationToken.None);
        var aligned = AdvancedProduction.ApplyAlignment(project, result);
        // Each caption now spans its own tone; its words spell its text inside that span.
        Assert.Equal(new[] { (0d, 1.5d), (2.5d, 4d), (5d, 6.5d) }, aligned.Captions.Cues.Select(cue => (Math.Round(cue.Start, 1), Math.Round(cue.End, 1))));
        Assert.All(aligned.Captions.Cues, cue => Assert.Equal(("whisperx", cue.Text, cue.Start, cue.End), (cue.TimingSource, string.Concat(cue.Words.Select(w => w.Text)), cue.Words[0].Start, cue.Words[^1].End)));
        Assert.Equal([4, 3, 2], aligned.Captions.Cues.Select(cue => cue.Words.Count));
        Assert.Empty(project.Captions.Cues[1].Words);
    }

    [Fact]
    public async Task PersonTrackingReframesTheClipAroundTheBoxAtTheChosenRatio()
    {
        var video = await FigureAsync();
        var project = VideoProject(video);
        var clip = project.Clips.Single();
        var work = Path.Combine(folder, "人物跟踪");
        // The working copy and the request as the dialog's tracking builds them, for 9:16 at zoom 1.25.
        var copy = await AdvancedProduction.VideoAsync(clip, work, CancellationToken.None);
        var result = await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "track", ["video"] = copy, ["ffmpeg"] = new Transcoder().Ffmpeg, ["output"] = Path.Combine(work, "处理成品.mp4"),
            ["box"] = new[] { .4, .2, .2, .6 }, ["ratio"] = 9 / 16d, ["zoom"] = 1.25, ["manual"] = false, ["reframe"] = true }, work, _ => { }, CancellationToken.None);
        var tracked = await AdvancedProduction.ReplaceVideoAsync(project, clip.Id, result.GetProperty("output").GetString()!, true, CancellationToken.None);
        var reframed = tracked.Clips.Single();
        Assert.Equal((134, 240), (reframed.Info.Width, reframed.Info.Height));
        Assert.Equal((clip.At, clip.Duration), (reframed.At, Math.Round(reframed.Duration, 1)));
        // The window is centred on the figure: red in the middle, blue at both sides.
        var frame = await DecodeAsync(reframed.Source, "-ss", "1", "-frames:v", "1", "-vf", "format=rgb24,scale=3:1:flags=area", "-f", "rawvideo");
        Assert.True(frame[3] > 150 && frame[5] < 100 && frame[0] < 100 && frame[2] > 150, string.Join(",", frame));
    }

    [Fact]
    public async Task DuplicateCheckFindsTheCopyAndTheReencodedClipAndRemovesTheCopy()
    {
        var original = await TestMedia.VideoAsync(folder, "原片.mp4", 3);
        var copy = Path.Combine(folder, "原片副本.mp4");
        File.Copy(original.Path, copy);
        var smaller = Path.Combine(folder, "原片小.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", original.Path, "-vf", "scale=160:120", "-c:v", "libx264", "-crf", "30", smaller]);
        var other = await FigureAsync();
        var library = new[] { original, await new Transcoder().ProbeAsync(copy, CancellationToken.None), await new Transcoder().ProbeAsync(smaller, CancellationToken.None), other };
        var document = StudioStorage.Document(VideoProject(original), "source", 0, library);

        var report = await ExtensionProduction.DuplicatesAsync(document, Path.Combine(folder, "重复检查"), _ => { }, CancellationToken.None);

        Assert.Equal(4, report.Checked);
        // The copy is the same file; the smaller re-encode has the same pictures; the figure matches nothing.
        Assert.Equal(3, report.Pairs.Count);
        Assert.Equal((original.Path, copy, true, 1d), (report.Pairs[0].First, report.Pairs[0].Second, report.Pairs[0].Exact, report.Pairs[0].Similarity));
        Assert.All(report.Pairs.Skip(1), pair => Assert.Equal((false, true), (pair.Exact, pair.Similarity >= .9)));
        Assert.DoesNotContain(report.Pairs, pair => pair.First == other.Path || pair.Second == other.Path);
        var kept = ExtensionProduction.RemoveDuplicate(document, copy);
        Assert.Equal([original.Path, smaller, other.Path], kept.Library.Select(info => info.Path));
    }

    [Fact]
    public async Task CaptionExtractionFindsWhenEachCaptionShowsAndTakesTheTypedText()
    {
        // Two caption lines in the lower quarter of a plain picture: 0.5–2 s, then straight after it a different one until 3.5 s.
        var path = Path.Combine(folder, "硬字幕.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "color=c=navy:s=320x240:r=25:d=5", "-vf",
            "drawbox=x=60:y=200:w=12:h=20:color=white:t=fill:enable='between(t,0.5,2)',drawbox=x=80:y=200:w=12:h=20:color=white:t=fill:enable='between(t,0.5,2)'," +
            "drawbox=x=100:y=205:w=40:h=14:color=white:t=fill:enable='gt(t,2)*lt(t,3.5)',drawbox=x=180:y=200:w=12:h=20:color=white:t=fill:enable='gt(t,2)*lt(t,3.5)'",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", path]);
        var video = await new Transcoder().ProbeAsync(path, CancellationToken.None);
        var project = VideoProject(video);
        var clip = project.Clips.Single();
        var options = new ExtensionOptions { ClipId = clip.Id, Box = [0, .75, 1, .25] };
        var work = Path.Combine(folder, "画面字幕");
        // The request ExtensionProduction.AnalyzeAsync sends for the clip's working copy (its own copy step needs a signed-in account).
        var copy = await AdvancedProduction.VideoAsync(clip, work, CancellationToken.None);
        var result = await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "ocr", ["video"] = copy, ["box"] = options.Box, ["duration"] = clip.Duration }, work, _ => { }, CancellationToken.None);
        options.Captions = JsonSerializer.Deserialize<List<ExtractedCaption>>(result.GetProperty("cues"), AdvancedRuntime.Json) ?? [];

        Assert.Equal(new[] { (.5, 2d), (2d, 3.5) }, options.Captions.Select(c => (Math.Round(c.Start, 1), Math.Round(c.End, 1))));
        // No text is read: the rows wait for the user's words, and applying them without any is refused.
        Assert.All(options.Captions, caption => Assert.Equal("", caption.Text));
        Assert.Throws<IOException>(() => ExtensionProduction.ApplyCaptions(project, clip.Id, options.Captions));
        options.Captions[0].Text = "第一行字幕";
        options.Captions[1].Text = "第二行字幕";
        var captioned = ExtensionProduction.ApplyCaptions(project, clip.Id, options.Captions);
        Assert.Equal(new[] { ("第一行字幕", .5, 2d), ("第二行字幕", 2d, 3.5) }, captioned.Captions.Cues.Select(c => (c.Text, Math.Round(c.Start, 1), Math.Round(c.End, 1))));
    }

    [Fact]
    public async Task CutoutKeepsTheFigureInTheBoxAndReplacesTheBackgroundAroundIt()
    {
        var video = await FigureAsync();
        var project = VideoProject(video);
        var clip = project.Clips.Single();
        var picture = Path.Combine(folder, "背景.png");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "color=c=green:s=200x100", "-frames:v", "1", picture]);
        var work = Path.Combine(folder, "人物抠像");
        // The request ExtensionProduction.ProcessAsync sends for "cutout" with a background picture.
        var copy = await AdvancedProduction.VideoAsync(clip, work, CancellationToken.None);
        var output = Path.Combine(work, "结果.partial.mp4");
        await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "cutout", ["video"] = copy, ["output"] = output, ["ffmpeg"] = new Transcoder().Ffmpeg, ["box"] = new[] { .25, .1, .5, .8 },
            ["mode"] = "cutout", ["background"] = picture, ["audio"] = "" }, work, _ => { }, CancellationToken.None);
        var replaced = (await AdvancedProduction.ReplaceVideoAsync(project, clip.Id, output, false, CancellationToken.None)).Clips.Single();

        Assert.Equal((320, 240, 1), (replaced.Info.Width, replaced.Info.Height, replaced.Info.AudioTracks));
        // Across the middle row: the new green background outside the box and inside it, the red figure in the centre.
        var row = await DecodeAsync(replaced.Source, "-ss", "1", "-frames:v", "1", "-vf", "crop=320:2:0:119,format=rgb24,scale=16:1:flags=area", "-f", "rawvideo");
        Assert.All(new[] { 0, 5, 10, 15 }, cell => Assert.True(row[cell * 3 + 1] > 100 && row[cell * 3] < 60 && row[cell * 3 + 2] < 60, string.Join(",", row)));
        Assert.True(row[8 * 3] > 200 && row[8 * 3 + 1] < 60, string.Join(",", row));
    }

    /// <summary>A silent 640×480 picture of one colour, the size the generation service answers with.</summary>
    private async Task<string> ColourAsync(string path, string colour, double seconds)
    {
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", $"color=c={colour}:s=640x480:r=30:d={seconds}",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", path]);
        return path;
    }

    [Fact]
    public async Task CharacterCompositionPutsTheChangedPictureInsideTheBoxAndKeepsTheOriginalSound()
    {
        var original = await FigureAsync();
        var changed = await ColourAsync(Path.Combine(folder, "云端结果.mp4"), "green", 3.1);
        var output = Path.Combine(folder, "换人", "合成.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // As ProcessAsync calls it for a face-only swap of the box.
        await CharacterReplacement.ComposeAsync(original.Path, changed, [.25, .1, .5, .8], output, CancellationToken.None);

        var composed = await new Transcoder().ProbeAsync(output, CancellationToken.None);
        Assert.Equal((320, 240, 1), (composed.Width, composed.Height, composed.AudioTracks));
        Assert.Equal(original.Duration, composed.Duration, 1);
        // Across the middle row: green inside the box (x 80–240, figure included), the original blue outside it.
        var row = await DecodeAsync(output, "-ss", "1", "-frames:v", "1", "-vf", "crop=320:2:0:119,format=rgb24,scale=16:1:flags=area", "-f", "rawvideo");
        Assert.All(Enumerable.Range(4, 8), cell => Assert.True(row[cell * 3 + 1] > 100 && row[cell * 3] < 60 && row[cell * 3 + 2] < 60, string.Join(",", row)));
        Assert.All(new[] { 0, 3, 12, 15 }, cell => Assert.True(row[cell * 3 + 2] > 200 && row[cell * 3 + 1] < 60, string.Join(",", row)));
        Assert.False(File.Exists(output + ".partial.mp4"));
    }

    [Fact]
    public async Task FullBodySwapOfAnIdentityReplacesOnlyTheBodyTheCheckFindsInTheBox()
    {
        var video = await FigureAsync();
        var clip = TestMedia.Clip(video, 0, 0, video.Duration);
        var photo = Path.Combine(folder, "参考照片.png");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc=size=320x320", "-frames:v", "1", photo]);
        var options = new CharacterOptions { Photo = photo, Box = [.25, .1, .5, .8], PreviewAt = 1, FaceOnly = false, TargetId = "p1", TargetEmbeddings = [Enumerable.Repeat(.1, 128).ToArray()] };
        CredentialStore.TestFile = Path.Combine(folder, "credentials.json");
        try
        {
            // The first run cuts the part's input and stops before the cloud step, with no 典名 key saved.
            var stop = await Assert.ThrowsAsync<IOException>(() => CharacterReplacement.ProcessAsync(clip, options, true, folder, _ => { }, CancellationToken.None));
            Assert.Contains("API Key", stop.Message);
            // The part as a finished download leaves it: the cloud result (green, no sound) and its hash in the part's record.
            var part = Directory.EnumerateDirectories(Path.Combine(folder, "人物替换"), "001", SearchOption.AllDirectories).Single();
            var raw = await ColourAsync(Path.Combine(part, "云端结果.mp4"), "green", 3);
            var recordFile = Path.Combine(part, "处理记录.json");
            var record = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(recordFile))!;
            record["RawHash"] = await ProjectTransport.HashAsync(raw, CancellationToken.None);
            await File.WriteAllTextAsync(recordFile, record.ToJsonString());

            // The resumed run checks the chosen body, composes and finishes without signing in.
            var result = await CharacterReplacement.ProcessAsync(clip, options, true, folder, _ => { }, CancellationToken.None);

            var swapped = await new Transcoder().ProbeAsync(result, CancellationToken.None);
            Assert.Equal((320, 240, 1), (swapped.Width, swapped.Height, swapped.AudioTracks));
            // Across the middle row: the figure (x 140–180) is green, the blue around it stays, inside the box and outside it.
            var row = await DecodeAsync(result, "-ss", "1", "-frames:v", "1", "-vf", "crop=320:2:0:119,format=rgb24,scale=16:1:flags=area", "-f", "rawvideo");
            Assert.All(new[] { 7, 8 }, cell => Assert.True(row[cell * 3 + 1] > 100 && row[cell * 3] < 60 && row[cell * 3 + 2] < 60, string.Join(",", row)));
            Assert.All(new[] { 0, 5, 10, 15 }, cell => Assert.True(row[cell * 3 + 2] > 200 && row[cell * 3] < 60 && row[cell * 3 + 1] < 60, string.Join(",", row)));
        }
        finally
        {
            CredentialStore.TestFile = null;
        }
    }

    [Fact]
    public async Task LipSyncPutsTheNewVoiceUnderTheUnchangedPicture()
    {
        var video = await FigureAsync();
        var project = VideoProject(video);
        var clip = project.Clips.Single();
        var work = Path.Combine(folder, "口型");
        // The new voice as ProcessAsync prepares it: 16 kHz mono PCM of the clip's length; here silence under the tone of the clip.
        var voice = Path.Combine(folder, "新配音.wav");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "anullsrc=r=16000:cl=mono:d=3", "-c:a", "pcm_s16le", voice]);
        var copy = await AdvancedProduction.VideoAsync(clip, work, CancellationToken.None);
        var output = Path.Combine(work, "结果.partial.mp4");
        await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "lipsync", ["video"] = copy, ["output"] = output, ["ffmpeg"] = new Transcoder().Ffmpeg, ["box"] = new[] { .4, .2, .2, .3 },
            ["mode"] = "blur", ["background"] = "", ["audio"] = voice }, work, _ => { }, CancellationToken.None);
        var replaced = (await AdvancedProduction.ReplaceVideoAsync(project, clip.Id, output, false, CancellationToken.None)).Clips.Single();

        static double Loudest(byte[] samples) => Enumerable.Range(0, samples.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(samples, i * 2)));
        var before = await DecodeAsync(copy, "-vn", "-ac", "1", "-f", "s16le");
        var after = await DecodeAsync(replaced.Source, "-vn", "-ac", "1", "-f", "s16le");
        Assert.True(Loudest(before) > 2000);
        Assert.True(Loudest(after) < 100);
        Assert.Equal((video.Width, video.Height, 1), (replaced.Info.Width, replaced.Info.Height, replaced.Info.AudioTracks));
    }

    [Fact]
    public async Task LocalMediaSearchOffersTheBestScoredRangeFirstAndAddsItAtTheCursor()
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
        // The worker's ranges come back best score first, each with its picture; the first, as 加入当前位置 adds it,
        // goes on a new track as the blue clip's range.
        Assert.Equal(found.Select(match => match.Score).OrderDescending(), found.Select(match => match.Score));
        Assert.All(found, match => Assert.True(File.Exists(match.Picture)));
        var added = CreatorProduction.AddMatch(document, found[0], false).Project.Tracks[0].Clips.Single();
        Assert.Equal((library[1].Path, found[0].Start, found[0].End), (added.Source, added.Start, added.End));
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
    /// <summary>Root mean square of the 16-bit samples between the two times, at the given sample rate.</summary>
    private static double Rms(byte[] samples, int rate, double from, double to)
        => Math.Sqrt(Enumerable.Range((int)(from * rate), (int)((to - from) * rate)).Average(i => Math.Pow(BitConverter.ToInt16(samples, i * 2), 2)));

    [Fact]
    public async Task VoiceSeparationPutsVoiceAndBackgroundOnTracksOfTheirOwnUnderTheMutedClip()
    {
        // 3 s: a voice in the middle of the stereo sound for 1.5 s, then a background that differs between left and right.
        var path = Path.Combine(folder, "对白.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=3", "-f", "lavfi", "-i",
            "aevalsrc=if(lt(t\\,1.5)\\,0.5*sin(2*PI*440*t)\\,0.3*sin(2*PI*3000*t))|if(lt(t\\,1.5)\\,0.5*sin(2*PI*440*t)\\,-0.3*sin(2*PI*3000*t)):s=48000:d=3",
            "-map", "0:v", "-map", "1:a", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        var project = VideoProject(await new Transcoder().ProbeAsync(path, CancellationToken.None));
        var clip = project.Clips.Single();
        // As 分离并加入轨道 runs it: standard strength, both sounds kept.
        var produced = await CreatorProduction.AudioProcessAsync("separate", clip, Path.Combine(folder, "人声分离"), _ => { }, CancellationToken.None, 24, false);
        var separated = await CreatorProduction.ApplyAudioAsync(project, clip.Id, produced.GetProperty("voice").GetString()!, produced.GetProperty("background").GetString(), true, true, CancellationToken.None);

        Assert.True(separated.Clips.Single(c => c.Id == clip.Id).Muted);
        var added = separated.Tracks.Skip(project.Tracks.Count).ToArray();
        Assert.Equal([("分离人声", "voice"), ("分离背景", "background")], added.Select(t => (t.Name, t.AudioRole)));
        var voice = await DecodeAsync(added[0].Clips[0].Source, "-af", "pan=mono|c0=c0", "-ar", "8000", "-f", "s16le");
        var background = await DecodeAsync(added[1].Clips[0].Source, "-af", "pan=mono|c0=c0", "-ar", "8000", "-f", "s16le");
        Assert.True(Rms(voice, 8000, .2, 1.3) > 10 * Rms(voice, 8000, 1.7, 2.8), "人声里仍有背景");
        Assert.True(Rms(background, 8000, 1.7, 2.8) > 10 * Rms(background, 8000, .2, 1.3), "背景里仍有人声");
    }

    [Fact]
    public async Task VoiceCleanupLowersTheNoiseAndKeepsTheVoiceOnANewTrack()
    {
        // 3 s: a voice for the first 1.5 s over a faint hiss that runs throughout.
        var path = Path.Combine(folder, "嘈杂对白.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=3",
            "-f", "lavfi", "-i", "aevalsrc=if(lt(t\\,1.5)\\,0.5*sin(2*PI*440*t)\\,0):s=48000:d=3", "-f", "lavfi", "-i", "anoisesrc=a=0.01:c=white:r=48000:d=3",
            "-filter_complex", "[1:a][2:a]amix=inputs=2:normalize=0[a]", "-map", "0:v", "-map", "[a]", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        var project = VideoProject(await new Transcoder().ProbeAsync(path, CancellationToken.None));
        var clip = project.Clips.Single();
        // As 净化并加入轨道 runs it on the selected clip at standard strength.
        var produced = await CreatorProduction.AudioProcessAsync("cleanup", clip, Path.Combine(folder, "人声净化"), _ => { }, CancellationToken.None, 24, false);
        var cleaned = await CreatorProduction.ApplyAudioAsync(project, clip.Id, produced.GetProperty("audio").GetString()!, null, true, false, CancellationToken.None);

        Assert.True(cleaned.Clips.Single(c => c.Id == clip.Id).Muted);
        var added = cleaned.Tracks.Skip(project.Tracks.Count).Single();
        Assert.Equal(("净化人声", "voice"), (added.Name, added.AudioRole));
        var before = await DecodeAsync(path, "-vn", "-ac", "1", "-ar", "48000", "-f", "s16le");
        var after = await DecodeAsync(added.Clips[0].Source, "-ac", "1", "-ar", "48000", "-f", "s16le");
        Assert.True(Rms(after, 48000, 1.7, 2.8) < Rms(before, 48000, 1.7, 2.8) / 4, "噪声没有减弱");
        Assert.InRange(Rms(after, 48000, .2, 1.3) / Rms(before, 48000, .2, 1.3), .8, 1.2);
    }

    [Fact]
    public async Task LocalSubtitleRemovalFillsTheBoxFromTheBackgroundAndKeepsTheSound()
    {
        // A navy picture with a white caption bar low in the frame from 0.5 s to 2.5 s, and a tone.
        var path = Path.Combine(folder, "带字幕.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "color=c=navy:s=320x240:r=25:d=3",
            "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:d=3", "-vf", "drawbox=x=80:y=200:w=160:h=16:color=white:t=fill:enable='between(t,0.5,2.5)'",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        var video = await new Transcoder().ProbeAsync(path, CancellationToken.None);
        var project = VideoProject(video);
        var clip = project.Clips.Single();
        var task = new AdvancedTask { Original = project, ClipId = clip.Id, Entry = AdvancedEntry.SubtitleRemoval, Folder = Path.Combine(folder, "硬字幕清除"), Provider = "local", Ratio = "9:16", Box = [.2, .8, .6, .1] };
        task.Validate();
        // The working copy, the request and the replacement as the dialog's local "清除所选片段硬字幕" runs them.
        var copy = await AdvancedProduction.VideoAsync(clip, Path.Combine(task.Folder, "工作副本"), CancellationToken.None);
        var work = Path.Combine(task.Folder, "视频处理");
        var result = await AdvancedRuntime.ExecuteAsync(new() { ["action"] = "clean", ["video"] = copy, ["ffmpeg"] = new Transcoder().Ffmpeg, ["output"] = Path.Combine(work, "处理成品.mp4"),
            ["box"] = task.Box, ["ratio"] = 9 / 16d, ["zoom"] = task.Zoom, ["manual"] = task.Manual, ["reframe"] = task.Reframe }, work, _ => { }, CancellationToken.None);
        task.Prepared = await AdvancedProduction.ReplaceVideoAsync(task.Original, task.ClipId, result.GetProperty("output").GetString()!, false, CancellationToken.None);

        var cleaned = task.Prepared.Clips.Single();
        Assert.Equal((clip.Id, 320, 240, 1), (cleaned.Id, cleaned.Info.Width, cleaned.Info.Height, cleaned.Info.AudioTracks));
        Assert.Equal(clip.Duration, cleaned.Duration, 1);
        // Across the caption's row at 1.5 s: white before, navy after.
        var before = await DecodeAsync(copy, "-ss", "1.5", "-frames:v", "1", "-vf", "crop=320:2:0:207,format=rgb24,scale=16:1:flags=area", "-f", "rawvideo");
        var after = await DecodeAsync(cleaned.Source, "-ss", "1.5", "-frames:v", "1", "-vf", "crop=320:2:0:207,format=rgb24,scale=16:1:flags=area", "-f", "rawvideo");
        Assert.All(Enumerable.Range(5, 6), cell => Assert.True(before[cell * 3] > 200, string.Join(",", before)));
        Assert.All(Enumerable.Range(0, 16), cell => Assert.True(after[cell * 3] < 60 && after[cell * 3 + 1] < 60 && after[cell * 3 + 2] > 80, string.Join(",", after)));
    }

    [Fact]
    public async Task ShotGroupingCutsAtEachShotAndExportsEditsOfTheKeptShotsAtTheTarget()
    {
        // Three 2 s shots, red, blue and green, one after another, with a tone.
        var path = Path.Combine(folder, "三个镜头.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "color=c=red:s=320x240:r=25:d=2", "-f", "lavfi", "-i", "color=c=blue:s=320x240:r=25:d=2",
            "-f", "lavfi", "-i", "color=c=green:s=320x240:r=25:d=2", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:d=6",
            "-filter_complex", "[0:v][1:v][2:v]concat=n=3:v=1:a=0[v]", "-map", "[v]", "-map", "3:a", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        var session = new ShotWorkflowSession();
        var work = Path.Combine(folder, "镜头智组");
        // As the dialog runs "添加视频" and "自适应分镜".
        await ShotWorkflow.ImportAsync(session, [path], CancellationToken.None);
        await ShotWorkflow.DetectAsync(session, work, _ => { }, CancellationToken.None);
        Assert.True(session.Detected);
        Assert.Equal(new[] { (0d, 2d), (2d, 4d), (4d, 6d) }, session.Shots.Select(shot => (Math.Round(shot.Start, 1), Math.Round(shot.End, 1))));
        // Each shot has a preview of its own, and all of them went through the likeness check.
        Assert.Equal(3, session.Shots.Select(shot => shot.Preview).Where(File.Exists).Distinct().Count());
        Assert.Equal(3, session.Candidates.Checked);

        // The user drops the green shot, confirms, asks for two 4 s edits and runs "制作并复核".
        session.Shots[2].Keep = false;
        session.Confirmed = true;
        (session.Target, session.Count, session.Seed) = (4, 2, 1);
        var original = StudioStorage.Document(VideoProject(session.Sources[0].Info), "16:9");
        var run = await ShotWorkflow.ExportAsync(session, original, work, _ => { }, CancellationToken.None);

        Assert.Equal(2, run.Results.Count);
        foreach (var (result, index) in run.Results.Select((result, index) => (result, index + 1)))
        {
            var edit = await new Transcoder().ProbeAsync(result.Video, CancellationToken.None);
            Assert.Equal(4, edit.Duration, 1);
            Assert.All(result.Document.Project.Clips, clip => Assert.True(clip.End <= 4.01, $"{clip.Start}-{clip.End}"));
            var review = Path.Combine(run.Folder, $"复核_{index:D2}");
            Assert.True(File.Exists(Path.Combine(review, "成品视频.mp4")) && File.Exists(Path.Combine(review, "发布封面.png")));
        }
        Assert.True(File.Exists(Path.Combine(run.Folder, "完整完成记录.json")));
    }

    [Fact]
    public async Task ShotGroupingDetectsAgainAfterTheLastShotWasMerged()
    {
        // Two shots at 29.97 fps, 119 frames: 3.970633 s, whose last shot the detection ends at 3.971.
        var path = Path.Combine(folder, "两个镜头.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "color=c=red:s=320x240:r=30000/1001:d=2", "-f", "lavfi", "-i", "color=c=blue:s=320x240:r=30000/1001:d=1.95",
            "-filter_complex", "[0:v][1:v]concat=n=2:v=1:a=0[v]", "-map", "[v]", "-c:v", "libx264", "-pix_fmt", "yuv420p", path]);
        var session = new ShotWorkflowSession();
        var work = Path.Combine(folder, "镜头智组");
        await ShotWorkflow.ImportAsync(session, [path], CancellationToken.None);
        await ShotWorkflow.DetectAsync(session, work, _ => { }, CancellationToken.None);
        Assert.Equal(2, session.Shots.Count);
        // As the dialog merges the first shot with the next, the last one.
        ShotWorkflow.Merge(session, session.Shots[0]);

        await ShotWorkflow.DetectAsync(session, work, _ => { }, CancellationToken.None);

        Assert.True(session.Detected);
        var shot = Assert.Single(session.Shots);
        Assert.Equal((0d, 3.97), (shot.Start, Math.Round(shot.End, 2)));
    }

    [Fact]
    public async Task BrollPutsTheMatchedPictureOverTheRangeAndKeepsTheOriginalSound()
    {
        var original = await TestMedia.VideoAsync(folder, "原片.mp4", 6);
        var project = VideoProject(original);
        project.Captions.Cues = [new CaptionCue { Start = 2, End = 4, Text = "蓝色的海面" }];
        var materials = new List<string>();
        foreach (var colour in new[] { "red", "blue" })
        {
            var path = Path.Combine(folder, colour + ".mp4");
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", $"color=c={colour}:s=320x240:r=25:d=4", "-c:v", "libx264", "-pix_fmt", "yuv420p", path]);
            materials.Add(path);
        }
        var work = Path.Combine(folder, "原声辅镜");
        // As the dialog runs: the session from the document's captions, "添加不同画面素材", "使用本机CPU继续",
        // the range ticked, "匹配辅镜画面", the range confirmed, "生成辅镜成片".
        var session = BrollWorkflow.Create(StudioStorage.Document(project, "source"));
        await BrollWorkflow.ImportAsync(session, materials, CancellationToken.None);
        await TornerexVisualSearch.UseLocalAsync(Path.Combine(work, "辅镜匹配"), CancellationToken.None);
        session.Provider = "local";
        var window = Assert.Single(session.Windows);
        window.Selected = true;
        await BrollWorkflow.MatchAsync(session, work, _ => { }, CancellationToken.None);
        Assert.All(window.Pieces, piece => Assert.Equal(materials[1], piece.Source));
        window.Confirmed = true;
        await BrollWorkflow.ExportAsync(session, work, _ => { }, CancellationToken.None);

        var output = await new Transcoder().ProbeAsync(session.Video, CancellationToken.None);
        Assert.Equal(6, output.Duration, 1);
        // Blue over the range, the original picture before it; the original tone all through.
        static bool Blue(byte[] pixel) => pixel[2] > 200 && pixel[0] < 60 && pixel[1] < 60;
        Assert.True(Blue(await DecodeAsync(session.Video, "-ss", "3", "-frames:v", "1", "-vf", "format=rgb24,scale=1:1:flags=area", "-f", "rawvideo")));
        Assert.False(Blue(await DecodeAsync(session.Video, "-ss", "1", "-frames:v", "1", "-vf", "format=rgb24,scale=1:1:flags=area", "-f", "rawvideo")));
        var sound = await DecodeAsync(session.Video, "-ss", "2.5", "-t", "1", "-vn", "-ac", "1", "-f", "s16le");
        Assert.True(Enumerable.Range(0, sound.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(sound, i * 2))) > 2000);
    }

    [Fact]
    public async Task ReuseAvoidanceFindsTheStretchTheReferenceTookAndExcludesItOnceConfirmed()
    {
        // A picture whose colours turn and that slides sideways; the reference is its seconds 2 to 6, encoded again.
        var material = Path.Combine(folder, "素材.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25:duration=8",
            "-vf", "scroll=h=0.01,hue=h=t*40", "-c:v", "libx264", "-pix_fmt", "yuv420p", material]);
        var reference = Path.Combine(folder, "已发布.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", "2", "-t", "4", "-i", material, "-c:v", "libx264", "-crf", "28", "-an", reference]);
        var session = new ReuseAvoidSession();
        var work = Path.Combine(folder, "复用避让");
        // As the dialog adds the material and the reference and runs "检查共同片段".
        await ReuseAvoid.ImportAsync(session, [material], false, CancellationToken.None);
        await ReuseAvoid.ImportAsync(session, [reference], true, CancellationToken.None);
        await ReuseAvoid.AnalyzeAsync(session, work, _ => { }, CancellationToken.None);

        Assert.Single(session.CompletedPairs);
        var taken = session.Candidates.MaxBy(candidate => candidate.Range!.MatchedSamples)!;
        Assert.InRange(taken.Range!.FirstStart, 1.8, 2.5);
        Assert.InRange(taken.Range.FirstEnd, 5.5, 6.2);
        // Until every candidate is answered nothing is excluded; confirmed ones become the excluded ranges.
        Assert.Throws<IOException>(() => ReuseAvoid.Exclusions(session));
        foreach (var candidate in session.Candidates) candidate.Avoid = candidate == taken;
        var excluded = Assert.Single(ReuseAvoid.Exclusions(session));
        Assert.Equal((material, taken.Range.FirstStart, taken.Range.FirstEnd), (excluded.Source, excluded.Start, excluded.End));
        await ReuseAvoid.ValidateEvidenceAsync(session, work, CancellationToken.None);
    }

    [Fact]
    public async Task PictureRepairEnlargesTheClipsRangeAndTheRepairedCopyTakesItsPlace()
    {
        var video = await FigureAsync();
        var project = new CompositionProject();
        project.Tracks[0].Clips.Add(TestMedia.Clip(video, 1, .5, 2.5));
        var clip = project.Clips.Single();
        // As 修复完整片段并应用 runs it at 2× (the dialog's default): the whole clip from 0, then the result applied.
        var result = await CreatorProduction.RepairAsync(clip, 2, 0, false, Path.Combine(folder, "画质修复"), _ => { }, CancellationToken.None);
        var repaired = (await CreatorProduction.ApplyRepairAsync(project, clip.Id, result.Output, CancellationToken.None)).Clips.Single();

        Assert.Equal((clip.Id, result.Output, 640, 480, 1), (repaired.Id, repaired.Source, repaired.Info.Width, repaired.Info.Height, repaired.Info.AudioTracks));
        Assert.Equal((1d, 0d, 2d), (repaired.At, repaired.Start, Math.Round(repaired.Duration, 1)));
        // Across the enlarged middle row the figure (x 140–180 before) stays red in the centre, blue at both sides.
        var row = await DecodeAsync(repaired.Source, "-ss", "1", "-frames:v", "1", "-vf", "crop=640:2:0:239,format=rgb24,scale=16:1:flags=area", "-f", "rawvideo");
        Assert.All(new[] { 7, 8 }, cell => Assert.True(row[cell * 3] > 200 && row[cell * 3 + 2] < 60, string.Join(",", row)));
        Assert.All(new[] { 0, 15 }, cell => Assert.True(row[cell * 3 + 2] > 200 && row[cell * 3] < 60, string.Join(",", row)));
    }

    [Fact]
    public async Task PublishingCheckReportsEachDistinctReferenceOnceWithTheProjectsClipFirst()
    {
        var original = await TestMedia.VideoAsync(folder, "原片.mp4", 3);
        var other = await FigureAsync();
        var document = StudioStorage.Document(VideoProject(original), "source");
        var pack = Path.Combine(folder, "发布素材");
        Directory.CreateDirectory(pack);
        // The finished video as PublishingPack.CreateAsync renders it, a still of it as the cover, and the check it runs last;
        // the project's own clip is the same video, the chosen reference a different one.
        await CompositionRenderer.RenderAsync(document.Project, CreationPipeline.PreviewPlan(document.Project, document.AspectRatio, 320) with { BitrateMbps = 8 }, Path.Combine(pack, "成品视频.mp4"), (_, _) => { }, CancellationToken.None);
        await CompositionRenderer.RenderStillAsync(document.Project, CreationPipeline.PreviewPlan(document.Project, document.AspectRatio, 320), Path.Combine(pack, "发布封面.png"), 1, CancellationToken.None);
        var summary = await PublishingSimilarity.CheckAsync(document, new PublishingOptions { ReferencePaths = [other.Path, original.Path] }, pack, _ => { }, CancellationToken.None);

        using var report = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(pack, "重复度检测.json")));
        var rows = report.RootElement.GetProperty("rows").EnumerateArray().ToArray();
        // One row per distinct reference, the project's clip first.
        Assert.Equal([original.Path, other.Path], rows.Select(row => row.GetProperty("path").GetString()));
        // The summary gives the worker's highest video score; the page names every reference.
        var highest = report.RootElement.GetProperty("videoMaximum").GetDouble();
        Assert.StartsWith($"视频相似度参考分最高 {highest.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} / 100；", summary);
        Assert.Contains(Path.GetFileName(other.Path), await File.ReadAllTextAsync(Path.Combine(pack, "重复度检测.html")));
    }
}
