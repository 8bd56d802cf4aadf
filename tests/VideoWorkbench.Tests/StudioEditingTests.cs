/*
 * Runs the editor's studio jobs on small videos that ffmpeg makes for each test. Results are
 * checked by probing files, reading raw frames and parsing exported JSON. The constructor points
 * StudioStorage at a per-test root and Dispose clears it. Timeline builds an engaged one-track
 * project, and FrameAsync, Brightness and Colourfulness turn one decoded frame into numbers the
 * assertions compare. Several tests also check that the input document is left as it was after the
 * job.
 */
using System.Globalization;
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

/// <summary>The editor's studio jobs whose core runs here, on media ffmpeg makes for each test.</summary>
[Collection("StudioStorage")]
public sealed class StudioEditingTests : IDisposable
{
    private readonly string folder = TestMedia.Folder("studio-editing");

    public StudioEditingTests() => StudioStorage.TestRoot = Path.Combine(folder, "studio");

    public void Dispose()
    {
        StudioStorage.TestRoot = null;
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Every project built here is Engaged. The clips are spread into a new list, so the caller's
    /// array is not shared with the track.
    /// </summary>
    private static CompositionProject Timeline(params CompositionClip[] clips) => new() { Engaged = true, Tracks = [new CompositionTrack { Name = "视频 1", Clips = [.. clips] }] };

    /// <summary>One frame of the video as rgb24 bytes.</summary>
    private async Task<byte[]> FrameAsync(string video, double at)
    {
        // Each frame goes to a fresh GUID-named file in the test folder, so a repeated call never
        // reads an older frame.
        var raw = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".rgb");
        // -ss before -i seeks the input to the given time, and InvariantCulture keeps a decimal
        // point under any locale. rawvideo with format=rgb24 writes three header-less bytes per
        // pixel.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-ss", at.ToString(CultureInfo.InvariantCulture), "-i", video,
            "-frames:v", "1", "-vf", "format=rgb24", "-f", "rawvideo", raw]);
        return await File.ReadAllBytesAsync(raw);
    }

    /// <summary>
    /// Mean of every channel byte on a 0–255 scale; a black frame is near 0.
    /// </summary>
    private static double Brightness(byte[] rgb) => rgb.Average(value => (double)value);

    /// <summary>Mean difference between the colour channels of a pixel: 0 for a grey picture.</summary>
    private static double Colourfulness(byte[] rgb) =>
        Enumerable.Range(0, rgb.Length / 3).Average(i => (Math.Abs(rgb[3 * i] - rgb[3 * i + 1]) + Math.Abs(rgb[3 * i + 1] - rgb[3 * i + 2])) / 2.0);

    [Fact]
    public async Task ColourAndAnimationPresetsShowInTheRenderedTimeline()
    {
        var source = await TestMedia.VideoAsync(folder, "原片.mp4", 4);
        var project = Timeline(TestMedia.Clip(source, 0, 0, 2), TestMedia.Clip(source, 2, 2, 4));
        // Set as the colour and animation dialogs apply a preset (VisualTreatmentDialog.Apply, a WPF
        // window): the colour dialog replaces Color, the animation dialog rebuilds the preset from
        // the clip's own length and resets Motion.
        var clips = project.Tracks[0].Clips;
        // The first clip then has to keep brightness above 40 but drop to at most a fifth of the
        // source's colourfulness.
        clips[0] = clips[0] with { Color = VisualTreatments.Colors["黑白"] };
        clips[1] = clips[1] with { Animation = VisualTreatments.Preset("淡入淡出", clips[1].Duration), Motion = "none" };
        // Throws if the edited clips leave the project invalid, before any render starts.
        project.Validate(false);
        var output = Path.Combine(folder, "调色与转场.mp4");
        // The output follows the timeline: second 1 falls in the first clip, and seconds 2 and 3
        // fall in the second clip.
        await CompositionRenderer.RenderAsync(project, CreationPipeline.PreviewPlan(project, "source", 240), output, (_, _) => { }, CancellationToken.None);

        var colour = Colourfulness(await FrameAsync(source.Path, 1));
        var grey = await FrameAsync(output, 1);
        Assert.True(Brightness(grey) > 40);
        Assert.InRange(Colourfulness(grey), 0, colour / 5);
        // The second clip fades in from black over 0.35 s and keeps its colours.
        Assert.True(Brightness(await FrameAsync(output, 2)) < 10);
        var shown = await FrameAsync(output, 3);
        Assert.True(Colourfulness(shown) > 20);
        // By 3 s the fade is over. Clip 2 maps timeline 2–4 to source 2–4, so the output is
        // compared with the source at 3 s and must be within 10%.
        Assert.InRange(Brightness(shown) / Brightness(await FrameAsync(source.Path, 3)), .9, 1.1);
    }

    [Fact]
    public async Task SmoothPreviewIsPreparedAtTheChosenSizeAndUsedForTheSource()
    {
        var path = Path.Combine(folder, "大画面.mp4");
        // A 960x540 source with a 48 kHz tone, larger than the 360-pixel short side the preview is
        // asked for.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "testsrc2=size=960x540:rate=25:duration=2",
            "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=2", "-map", "0:v", "-map", "1:a", "-c:a", "aac", "-shortest", "-c:v", "libx264", "-pix_fmt", "yuv420p", path]);
        var source = await new Transcoder().ProbeAsync(path, CancellationToken.None);
        // As "一键准备流畅预览" runs it: the preference is saved, then every video is prepared.
        var options = new SmoothPreviewOptions { Enabled = true, ShortSide = 360 };
        await PreviewMedia.SaveAsync(options, CancellationToken.None);
        await PreviewMedia.PrepareAsync(Timeline(TestMedia.Clip(source, 0, 0, 2)), _ => { }, CancellationToken.None, true);

        // Once prepared, Resolve returns the PathFor file for these options instead of the
        // source's own path.
        var prepared = PreviewMedia.Resolve(source);
        Assert.Equal(PreviewMedia.PathFor(source, options), prepared);
        var info = await new Transcoder().ProbeAsync(prepared, CancellationToken.None);
        // A short side of 360 scales 960x540 to 640x360 (960 × 360 / 540 = 640), with its one
        // audio track kept.
        Assert.Equal((640, 360, 1), (info.Width, info.Height, info.AudioTracks));
        Assert.InRange(Math.Abs(info.Duration - source.Duration), 0, .18);
        // Probing the source again must give an equal VideoInfo, so preparing the preview left the
        // original file unchanged.
        Assert.Equal(source, await new Transcoder().ProbeAsync(path, CancellationToken.None));
    }

    [Fact]
    public async Task EngineeringSnapshotDrawsTenCandidatesStartingAtThePlayheadAndTheCaption()
    {
        var source = await TestMedia.VideoAsync(folder, "原片.mp4", 4);
        var project = Timeline(TestMedia.Clip(source, 0, 0, 4));
        project.Captions.Cues.Add(new CaptionCue { Text = "工程快照", Start = 2, End = 3 });
        var document = StudioStorage.Document(project, "source", 1, [source]);
        var session = await EngineeringSnapshot.PrepareAsync(document, Path.Combine(folder, "快照"), _ => { }, CancellationToken.None);

        Assert.Equal(10, session.Frames.Count);
        // The first candidates are the playhead at 1, which is Document's third argument, and 2.5,
        // the middle of the 2–3 s caption.
        Assert.Equal([1, 2.5], session.Frames.Take(2).Select(frame => frame.Time));
        // Each frame's recorded Sha256 must match a fresh ProjectTransport hash of its file.
        foreach (var frame in session.Frames) Assert.Equal(await ProjectTransport.HashAsync(frame.File, CancellationToken.None), frame.Sha256);
        var still = await new Transcoder().ProbeAsync(session.Frames[0].File, CancellationToken.None);
        Assert.Equal((MediaKind.Image, 854, 640), (still.Kind, still.Width, still.Height));
        // SourceHashes maps each source path to its file hash, tying the snapshot to the exact
        // media it was drawn from.
        Assert.Equal(await ProjectTransport.HashAsync(source.Path, CancellationToken.None), session.SourceHashes[source.Path]);
        // The session holds its own copy: later edits of the open document do not reach it.
        document.Project.Captions.Cues.Clear();
        Assert.Single(session.Document.Project.Captions.Cues);
    }

    [Fact]
    public async Task LocalRedoPutsAShortReplacementInTheClipsPlaceAndKeepsItsSound()
    {
        var source = await TestMedia.VideoAsync(folder, "原片.mp4", 4);
        var red = Path.Combine(folder, "替换.mp4");
        // A one-second red clip with no audio replaces a two-second slot.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", "color=red:size=320x240:rate=25:duration=1", "-c:v", "libx264", "-pix_fmt", "yuv420p", red]);
        // The target sits at timeline 1 and plays source 1.5–3.5, so it lasts 2 s and the whole
        // timeline lasts 1 + 2 = 3 s.
        var project = Timeline(TestMedia.Clip(source, 0, 0, 1), TestMedia.Clip(source, 1, 1.5, 3.5));
        var target = project.Tracks[0].Clips[1];
        var document = StudioStorage.Document(project, "source", 0, [source]);
        var options = new LocalRedoOptions { Kind = "video", ClipId = target.Id, Replacement = red, PreserveSound = true };
        var result = await LocalRedoProduction.VideoAsync(document, options, Path.Combine(folder, "局部重做"), _ => { }, CancellationToken.None);

        var clip = result.Project.Tracks[0].Clips[1];
        // The replacement keeps the clip's Id and At, and its range becomes 0–2 in the new file,
        // so the timeline length stays at 3 s.
        Assert.Equal((target.Id, 1d, 0d, 2d), (clip.Id, clip.At, clip.Start, clip.End));
        Assert.Equal(source.Path, result.Project.Tracks[0].Clips[0].Source);
        Assert.Equal(3, result.Project.Duration, 3);
        Assert.InRange(Math.Abs(clip.Info.Duration - 2), 0, .08);
        // PreserveSound leaves one audio track even though the red clip had none.
        Assert.Equal(1, clip.Info.AudioTracks);
        // The one-second replacement holds its last frame to fill the two seconds.
        var last = await FrameAsync(clip.Source, 1.8);
        // A mean of red minus green above 150 shows the frame at 1.8 s is still the red picture.
        Assert.True(Enumerable.Range(0, last.Length / 3).Average(i => last[3 * i] - last[3 * i + 1]) > 150);
        Assert.Contains(result.Library, info => info.Path == clip.Source);
        // The input document still points at the original source, because the job returns a new
        // project.
        Assert.Equal(source.Path, document.Project.Tracks[0].Clips[1].Source);
    }

    [Fact]
    public async Task EditingProjectExportWritesTheTimelineCaptionsAndProject()
    {
        var source = await TestMedia.VideoAsync(folder, "原片.mp4", 4);
        // One clip at timeline 1 playing source 0.5–2.5 leaves a 1 s gap at the start.
        var project = Timeline(TestMedia.Clip(source, 1, .5, 2.5));
        project.Captions.Cues.Add(new CaptionCue { Text = "导出的字幕", Start = 1.5, End = 2.5 });
        var document = StudioStorage.Document(project, "source", 0, [source]);
        var path = Path.Combine(folder, "导出", "剪辑工程.otio");
        await TimelineExchange.ExportAsync(document, path, CancellationToken.None);

        using var otio = JsonDocument.Parse(await File.ReadAllTextAsync(path));
        var tracks = otio.RootElement.GetProperty("tracks").GetProperty("children").EnumerateArray().ToArray();
        // Audio comes first, so the video track is at index 1.
        Assert.Equal(["Audio", "Video"], tracks.Select(track => track.GetProperty("kind").GetString()));
        var video = tracks[1].GetProperty("children").EnumerateArray().ToArray();
        Assert.Equal(["Gap.1", "Clip.2"], video.Select(item => item.GetProperty("OTIO_SCHEMA").GetString()));
        // Times are counted 30 per second: the 1 s gap is 30, the clip's 0.5 s start is 15 and its
        // 2 s length is 60.
        Assert.Equal(30, video[0].GetProperty("source_range").GetProperty("duration").GetProperty("value").GetDouble(), 6);
        var range = video[1].GetProperty("source_range");
        Assert.Equal((15d, 60d), (range.GetProperty("start_time").GetProperty("value").GetDouble(), range.GetProperty("duration").GetProperty("value").GetDouble()));
        Assert.Equal(new Uri(source.Path).AbsoluteUri, video[1].GetProperty("media_references").GetProperty("DEFAULT_MEDIA").GetProperty("target_url").GetString());
        // The SRT keeps the cue's own timeline times in HH:MM:SS,mmm form, with CRLF line ends.
        Assert.Contains("00:00:01,500 --> 00:00:02,500\r\n导出的字幕", await File.ReadAllTextAsync(Path.ChangeExtension(path, ".srt")));
        // The .vwbproject written beside the .otio holds the document as JSON. Read back with
        // JsonStore.Options, it keeps the clip Ids.
        var saved = JsonSerializer.Deserialize<CompositionDocument>(await File.ReadAllTextAsync(Path.ChangeExtension(path, ".vwbproject")), JsonStore.Options)!;
        Assert.Equal(document.Project.Clips.Single().Id, saved.Project.Clips.Single().Id);
        Assert.True(File.Exists(Path.Combine(folder, "导出", "剪辑工程-使用说明.txt")));
        // Every export file sits directly in the chosen folder; no subfolder may be created.
        Assert.Empty(Directory.GetDirectories(Path.Combine(folder, "导出")));
    }

    [Fact]
    public async Task SpeechTrimmingCutsTheChosenFillerWordFromPictureAndCaptions()
    {
        var source = await TestMedia.VideoAsync(folder, "口播.mp4", 4);
        var project = Timeline(TestMedia.Clip(source, 0, 0, 4));
        // Of the four words, only 嗯 carries a fourth value, and it is the only candidate Detect
        // returns.
        project.Captions.Cues.Add(new CaptionCue
        {
            Text = "今天嗯我们来做菜", Start = .5, End = 3, TimingSource = "whisperx",
            Words = [new("今天", .5, 1), new("嗯", 1.2, 1.6, .9), new("我们", 1.8, 2.2), new("来做菜", 2.3, 3)]
        });
        var document = StudioStorage.Document(project, "source", 3, [source]);
        var options = new SpeechTrimOptions();
        var candidate = Assert.Single(SpeechTrimming.Detect(document.Project, options));
        Assert.Equal((1.2, 1.6, "口头禅"), (candidate.Start, candidate.End, candidate.Reason));
        options.Selected = [candidate.Id];
        // Apply returns a new document; the original keeps its 4 s length.
        var trimmed = SpeechTrimming.Apply(document, options);

        // Cutting the 0.4 s word leaves 4 − 0.4 = 3.6 s. The cursor at 3 lay after the cut, so it
        // moves back to 2.6.
        Assert.Equal(3.6, trimmed.Project.Duration, 3);
        Assert.Equal(2.6, trimmed.Cursor, 3);
        // The single clip splits into source 0–1.2 at timeline 0 and source 1.6–4 at timeline 1.2,
        // closing the gap.
        Assert.Equal([(0d, 0d, 1.2), (1.2, 1.6, 4d)], trimmed.Project.Tracks[0].Clips.Select(c => (Math.Round(c.At, 3), Math.Round(c.Start, 3), Math.Round(c.End, 3))));
        Assert.Empty(SpeechTrimming.Detect(trimmed.Project, new SpeechTrimOptions()));
        Assert.Equal(4, document.Project.Duration, 3);
    }
}
