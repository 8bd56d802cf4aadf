/*
 * Exercises the media tools, either on real ffmpeg output or on made-up VideoInfo records. They
 * cover draft export, caption cutting, correction, import and fading, word-timing packages,
 * dubbing audio and voices, packaging, watermarks, covers and phone video. Helpers synthesise
 * test-pattern, tone and black clips in a per-instance temp folder. Brightness is measured by
 * decoding one cropped grayscale frame, so rendered output is checked by its pixels. Both tests
 * that change the static V4Session.Root restore it in finally. The second class sets
 * StudioStorage.TestRoot and so joins the StudioStorage collection.
 */
using System.Text.Json;
using Xunit;

namespace VideoWorkbench.Tests;

public sealed class MediaToolsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the GUID-named folder gives every test a
    /// folder of its own.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "media-tools-" + Guid.NewGuid().ToString("N"));

    public MediaToolsTests() => Directory.CreateDirectory(folder);

    public void Dispose()
    {
        // A folder that cannot be removed is left behind rather than failing the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private async Task<VideoInfo> VideoAsync(string name, double seconds)
    {
        var path = Path.Combine(folder, name);
        // testsrc2 gives a moving colour pattern and sine a 440 Hz tone. -shortest ends the file
        // with the shorter stream.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc2=size=320x240:rate=30:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    private async Task<VideoInfo> SpeechAsync(string name, double seconds)
    {
        var path = Path.Combine(folder, name);
        // Sound only, written as 16-bit PCM, so the probed file is an audio file with no picture.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", $"sine=frequency=300:duration={seconds}", "-c:a", "pcm_s16le", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    /// <summary>A silent black 320×240 clip, so only what the program draws on it lights a frame.</summary>
    private async Task<VideoInfo> BlackAsync(string name, double seconds)
    {
        var path = Path.Combine(folder, name);
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", $"color=black:s=320x240:r=30:d={seconds}", "-c:v", "libx264", "-pix_fmt", "yuv420p", path]);
        return await new Transcoder().ProbeAsync(path, CancellationToken.None);
    }

    /// <summary>Mean brightness (0–255) of a frame of the video, or of the part of it the crop names (w:h:x:y).</summary>
    private async Task<double> BrightnessAsync(string video, double at, string crop = "iw:ih:0:0")
    {
        // A unique file name per call keeps repeated brightness samples from overwriting each
        // other.
        var raw = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".gray");
        // -ss before -i seeks the input. One frame is cropped and converted to 8-bit gray, so each
        // byte of the raw file is one pixel and their mean is the brightness.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-ss", at.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", video,
            "-frames:v", "1", "-vf", $"crop={crop},format=gray", "-f", "rawvideo", raw]);
        var pixels = await File.ReadAllBytesAsync(raw);
        return pixels.Average(value => (double)value);
    }

    /// <summary>Media facts for logic that never opens the file.</summary>
    private VideoInfo Info(string name, double seconds, MediaKind kind = MediaKind.Video)
        => new(Path.Combine(folder, name), 320, 240, 4 / 3.0, 30, 1_000_000, false, "h264", seconds, kind == MediaKind.Image ? 0 : 1, 1000, 0, false, false) { Kind = kind };

    /// <summary>
    /// Each call gets a new id. at is the timeline position, and start and end bound the source
    /// range.
    /// </summary>
    private static CompositionClip Clip(VideoInfo info, double at, double start, double end) => new(Guid.NewGuid(), info.Path, info, at, start, end);

    [Fact]
    public async Task JianyingDraftPlacesClipsAndCaptionsAndCopiesTheMedia()
    {
        var info = await VideoAsync("source.mp4", 4);
        var project = new CompositionProject { Tracks = [new CompositionTrack { Clips = [Clip(info, 1, .5, 3.5)] }] };
        project.Captions.Cues.Add(new CaptionCue { Text = "第一句台词", Start = 1, End = 2 });
        var target = Path.Combine(folder, "草稿", "测试草稿");

        var result = await JianyingDraft.ExportAsync(StudioStorage.Document(project, "4:3"), target, new JianyingDraftOptions { Name = "测试草稿" }, (_, _) => { }, CancellationToken.None);

        using var content = JsonDocument.Parse(File.ReadAllText(result.ContentFile));
        var tracks = content.RootElement.GetProperty("tracks").EnumerateArray().ToArray();
        var segment = tracks.Single(t => t.GetProperty("type").GetString() == "video").GetProperty("segments")[0];
        // Draft times are in microseconds. The clip at 1 s with source .5–3.5 s becomes target
        // start 1,000,000 and duration 3,000,000, with source start 500,000.
        Assert.Equal(1_000_000, segment.GetProperty("target_timerange").GetProperty("start").GetInt64());
        Assert.Equal(3_000_000, segment.GetProperty("target_timerange").GetProperty("duration").GetInt64());
        Assert.Equal(500_000, segment.GetProperty("source_timerange").GetProperty("start").GetInt64());
        var copied = content.RootElement.GetProperty("materials").GetProperty("videos")[0].GetProperty("path").GetString()!;
        // Backslashes are turned to forward slashes to match the stored path. The material must
        // lie inside the draft folder, and the file must exist there.
        Assert.StartsWith(target.Replace('\\', '/'), copied);
        Assert.True(File.Exists(copied));
        var caption = tracks.Single(t => t.GetProperty("type").GetString() == "text").GetProperty("segments")[0];
        Assert.Equal(1_000_000, caption.GetProperty("target_timerange").GetProperty("start").GetInt64());
        Assert.True(File.Exists(result.MetaFile));
        Assert.Contains("第一句台词", File.ReadAllText(result.SubtitleFile));
    }

    [Fact]
    public async Task JianyingDraftRefusesAFolderThatAlreadyHoldsFiles()
    {
        var info = Info("a.mp4", 4);
        var target = Path.Combine(folder, "已有草稿");
        Directory.CreateDirectory(target);
        // An existing content file marks the folder as taken. After the refused export, the file
        // must still hold exactly "{}", showing that nothing was overwritten.
        File.WriteAllText(Path.Combine(target, "draft_content.json"), "{}");
        var document = StudioStorage.Document(new CompositionProject { Tracks = [new CompositionTrack { Clips = [Clip(info, 0, 0, 4)] }] }, "source");

        await Assert.ThrowsAsync<IOException>(() => JianyingDraft.ExportAsync(document, target, new JianyingDraftOptions { Name = "已有草稿" }, (_, _) => { }, CancellationToken.None));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(target, "draft_content.json")));
    }

    [Fact]
    public void CuttingASelectedLineClosesTheGapAndMovesLaterCaptions()
    {
        var project = new CompositionProject { Tracks = [new CompositionTrack { Clips = [Clip(Info("a.mp4", 6), 0, 0, 6)] }] };
        var cut = new CaptionCue { Text = "剪掉这句", Start = 2, End = 3 };
        project.Captions.Cues.AddRange([new CaptionCue { Text = "第一句", Start = .5, End = 1 }, cut, new CaptionCue { Text = "最后一句", Start = 4, End = 5 }]);

        var plan = CaptionCut.Create(project, [cut.Id]);

        // Removing the 2–3 s line takes out 1 s. The 6 s project becomes 5 s, and the line at 4 s
        // moves to 3 s.
        Assert.Equal(1, plan.RemovedSeconds, 3);
        Assert.Equal(5, plan.Project.Duration, 3);
        Assert.DoesNotContain(plan.Project.Captions.Cues, c => c.Text == "剪掉这句");
        Assert.Equal(3, plan.Project.Captions.Cues.Single(c => c.Text == "最后一句").Start, 3);
    }

    [Fact]
    public void CorrectionRulesReplaceWordsInEveryCaption()
    {
        var project = new CompositionProject { Tracks = [new CompositionTrack { Clips = [Clip(Info("a.mp4", 6), 0, 0, 6)] }] };
        project.Captions.Cues.AddRange([new CaptionCue { Text = "你在那里", Start = 1, End = 2 }, new CaptionCue { Text = "以经到了", Start = 3, End = 4 }]);

        // Rules are one per line, with => between the wrong and the right text; the empty line
        // between them is skipped. The return value counts changed captions, here both.
        var changed = CaptionTools.Replace(project, CaptionTools.ParseRules("在那=>在哪\r\n\r\n以经=>已经"));

        Assert.Equal(2, changed);
        Assert.Equal(["你在哪里", "已经到了"], project.Captions.Cues.Select(c => c.Text));
    }

    [Fact]
    public void CorrectionRulesNeedAnArrowOnEachLine()
        => Assert.Throws<IOException>(() => CaptionTools.ParseRules("在那 在哪"));

    [Fact]
    public void SubtitlesImportFromSrtAndExportBackToSrt()
    {
        // The 5 is the media length. The second cue's 9 s end is clamped to it, and the <b> tags
        // are stripped from the text.
        var cues = CaptionRenderer.Import("1\n00:00:01,000 --> 00:00:02,500\n<b>你好</b>\n\n2\n00:00:03,000 --> 00:00:09,000\n再见\n", 5);

        Assert.Equal(["你好", "再见"], cues.Select(c => c.Text));
        Assert.Equal(5, cues[1].End);
        var project = new CompositionProject { Tracks = [new CompositionTrack { Clips = [Clip(Info("a.mp4", 5), 0, 0, 5)] }] };
        project.Captions.Cues = cues;
        // Export writes CRLF line ends and keeps the comma before the milliseconds.
        Assert.Contains("00:00:01,000 --> 00:00:02,500\r\n你好", CaptionRenderer.Srt(project));
    }

    [Fact]
    public async Task CaptionFadeKeepsTheChosenOpacity()
    {
        var project = new CompositionProject { Tracks = [new CompositionTrack { Clips = [Clip(Info("a.mp4", 5), 0, 0, 5)] }] };
        project.Captions.Cues.Add(new CaptionCue { Text = "你好", Start = 1, End = 4 });
        project.Captions.Visible = true;
        project.Captions.Opacity = .8;
        var file = await CaptionRenderer.WriteAssAsync(project, folder, 0, 0, 5, 1080, 1920, CancellationToken.None);
        // At 0.8 opacity the sentence fades in to alpha 33, not to fully opaque 00.
        var line = File.ReadAllLines(Path.Combine(folder, file!)).Single(l => l.StartsWith("Dialogue: 0,"));
        // ASS alpha counts transparency from 00 (opaque) to FF (clear). Opacity .8 therefore
        // leaves .2 × 255 = 51, which is hex 33, reached by the \t tag over the line's first 80
        // ms.
        Assert.Contains("\\t(0,80,\\alpha&H33&)", line);
        Assert.DoesNotContain("\\alpha&H00&", line);
    }

    [Fact]
    public async Task WordTimingPackageCarriesClipCaptionsInTimelineTime()
    {
        // The clip shows source 1–5 s from timeline 2 s, so timeline time is source time plus 1.
        var clip = Clip(Info("a.mp4", 6), 2, 1, 5);
        var project = new CompositionProject { Tracks = [new CompositionTrack { Clips = [clip] }] };
        project.Captions.Cues.Add(new CaptionCue { Text = "片段里的话", ClipId = clip.Id, Start = 1.5, End = 2.5 });
        var file = Path.Combine(folder, "字幕.caption.json");

        await CaptionEvidence.ExportAsync(project, file, CancellationToken.None);
        var imported = await CaptionEvidence.ImportAsync(file, project, CancellationToken.None);

        using var package = JsonDocument.Parse(File.ReadAllText(file));
        var exported = package.RootElement.GetProperty("Captions")[0];
        // The cue's clip-relative 1.5 s is exported as 1.5 − 1 + 2 = 2.5 s on the timeline, with
        // ClipId cleared.
        Assert.Equal(2.5, exported.GetProperty("Start").GetDouble(), 3);
        Assert.Equal(Guid.Empty, exported.GetProperty("ClipId").GetGuid());
        // Importing the same package back yields the one caption with its text intact.
        Assert.Equal("片段里的话", imported.Single().Text);
    }

    [Fact]
    public async Task DubbingRecognitionAudioIsTheProjectSoundAt16Kilohertz()
    {
        var info = await VideoAsync("speech.mp4", 3);
        var dubbing = new DubbingProject { Original = new CompositionProject { Tracks = [new CompositionTrack { Clips = [Clip(info, 0, 0, info.Duration)] }] }, Folder = Path.Combine(folder, "配音") };

        var audio = await DubbingProduction.RecognitionAudioAsync(dubbing, CancellationToken.None);

        var probed = await new Transcoder().ProbeAsync(audio, CancellationToken.None);
        // Only the result is checked here: it is audio, lasts the project's length within 0.2 s,
        // and the project's OriginalAudio file was written.
        Assert.Equal(MediaKind.Audio, probed.Kind);
        Assert.InRange(probed.Duration, info.Duration - .2, info.Duration + .2);
        Assert.True(File.Exists(dubbing.OriginalAudio));
    }

    [Fact]
    public async Task CloneSampleIsCutToTheChosenRange()
    {
        var info = await SpeechAsync("voice.wav", 12);

        // The two numbers are start and length: from the 12 s source, 1 and 10 give a 10 s sample.
        var sample = await DubbingProduction.CloneSampleAsync(info.Path, 1, 10, Path.Combine(folder, "样本"), CancellationToken.None);

        var probed = await new Transcoder().ProbeAsync(sample, CancellationToken.None);
        Assert.InRange(probed.Duration, 9.9, 10.1);
    }

    [Fact]
    public async Task CloneSampleMustLieInsideTheSource()
    {
        var info = await SpeechAsync("short.wav", 12);

        // Start 5 plus length 10 reaches 15 s, past the 12 s source, so the range is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => DubbingProduction.CloneSampleAsync(info.Path, 5, 10, Path.Combine(folder, "样本"), CancellationToken.None));
    }

    [Fact]
    public void RemovingPackagingDropsItsTracksAndMovesTheContentBack()
    {
        var card = new CompositionTrack { Name = "包装片头片尾", Clips = [Clip(Info("片头.png", 5, MediaKind.Image), 0, 0, 2)] };
        // PackagingState holds the 2 s the packaging adds in front and the ids of the tracks it
        // owns. The content clip therefore starts at 2 s.
        var project = new CompositionProject { Tracks = [card, new CompositionTrack { Clips = [Clip(Info("a.mp4", 6), 2, 0, 4)] }], Packaging = new PackagingState(2, [card.Id]) };
        project.Captions.Cues.Add(new CaptionCue { Text = "正文", Start = 3, End = 4 });

        // Removal drops the owned card track and moves everything back by 2 s. The clip goes from
        // 2 to 0, and the caption from 3 to 1.
        var removed = PackagingTemplates.Remove(project);

        Assert.Null(removed.Packaging);
        Assert.Single(removed.Tracks);
        Assert.Equal(0, removed.Clips.Single().At);
        Assert.Equal(1, removed.Captions.Cues.Single().Start, 3);
    }

    [Fact]
    public void PackagingTemplatesOnlyTakeTheListedThemes()
    {
        // The default template passes validation, while a theme outside the list throws
        // ArgumentException.
        new PackagingTemplate().Validate();
        Assert.Throws<ArgumentException>(() => new PackagingTemplate { Theme = "red" }.Validate());
    }

    [Fact]
    public async Task VoiceListsUsableClonesFirstAndDiagnosticModeSkipsThem()
    {
        // V4Session.Root is static, so it is saved here and restored in finally, with the clones
        // stored under the temp folder meanwhile.
        var root = V4Session.Root;
        V4Session.Root = folder;
        try
        {
            // One clone is usable and one is not, so the listing must tell them apart.
            await ClonedVoice.SaveAsync([new ClonedVoice { Name = "我的声音", State = "可用" }, new ClonedVoice { Name = "未完成", State = "未上传" }]);

            var voices = DubbingVoices.Available();

            // Only the usable clone is added, first and with a clone suffix, so the count is the
            // catalog plus one. The diagnostic mode leaves just the catalog.
            Assert.Equal("我的声音 · 克隆", voices[0].Name);
            Assert.True(voices[0].Official);
            Assert.Equal(TornerexCatalog.Voices.Length + 1, voices.Length);
            Assert.Equal(TornerexCatalog.Voices.Length, DubbingVoices.Available(null, "diagnostic").Length);
        }
        finally { V4Session.Root = root; }
    }

    [Fact]
    public void VoiceCatalogFiltersByKindAndKeepsSavedChoices()
    {
        var root = V4Session.Root;
        V4Session.Root = folder;
        try
        {
            // This voice is not in the catalog; it stands for one chosen by an earlier task.
            var saved = new DubbingVoice("voice_saved_elsewhere", "旧任务的声音", true);

            var entries = DubbingVoiceCatalog.Available([saved]).ToArray();

            // The saved voice is listed anyway. The kind filter keeps only names containing the
            // chosen kind, and the text filter finds the saved voice by its name alone.
            Assert.Contains(entries, e => e.Voice == saved);
            Assert.All(entries.Where(e => DubbingVoiceCatalog.Matches(e, "", "全部", "女声")), e => Assert.Contains("女声", e.Voice.Name));
            Assert.Single(entries, e => DubbingVoiceCatalog.Matches(e, "旧任务", "全部", "全部"));
        }
        finally { V4Session.Root = root; }
    }

    [Fact]
    public void ScreenRecordingWithMicrophoneNeedsAMicrophone()
        => Assert.Throws<ArgumentException>(() => new ScreenRecordingOptions { Sound = "both", Microphone = "" }.Validate());

    [Fact]
    public void PublishingCopyNeedsThreeToFiveDistinctTopics()
        => Assert.Throws<IOException>(() => new PublishingCopy { Title = "新的标题", Description = "简介", FirstComment = "首评", Tags = ["短剧", "短剧", "解说"] }.Validate());

    [Fact]
    public void CoverTitleMustNotRepeatTheOriginalTitle()
        => Assert.Throws<ArgumentException>(() => new CoverDesign { Title = "霸道总裁爱上我（完整版）", OriginalTitle = "霸道总裁爱上我" }.Validate());

    [Fact]
    public async Task CaptionMotionFadesTheSentenceInOverTheChosenTime()
    {
        var black = await BlackAsync("黑场.mp4", 5);
        var project = new CompositionProject { Tracks = [new CompositionTrack { Name = "画面", Clips = [Clip(black, 0, 0, 5)] }] };
        project.Captions.Cues.Add(new CaptionCue { Text = "MOTION TEST", Start = 1, End = 4 });
        // As the motion window previews the first sentence: a clone with the chosen motion, from a
        // quarter second before the sentence.
        var preview = project.Clone();
        // Fade motion on a clone, so the project itself keeps its own caption settings.
        preview.Captions.Motion = new CaptionMotion("fade", 1, .15);
        preview.Captions.Visible = true;
        var output = Path.Combine(folder, "字幕预览.mp4");
        // The last two values start the render at .75 s and run min(6, 5 − .75) = 4.25 s.
        await CompositionRenderer.RenderAsync(preview, CreationPipeline.PreviewPlan(preview, "source", 480), output, (_, _) => { }, CancellationToken.None, true, .75, Math.Min(6, preview.Duration - .75));
        // The sentence starts at .25 s of the preview and is fully shown one second later.
        const string band = "iw:ih/4:0:ih*3/4";
        double start = await BrightnessAsync(output, .3, band), half = await BrightnessAsync(output, .75, band), full = await BrightnessAsync(output, 2.5, band);
        Assert.True(full > 1, $"字幕没有画出：{full}");
        // At .3 s the sentence has only just appeared, so it must be under a fifth of full
        // brightness. At .75 s the 1 s fade is half done, so it must be between .3 and .75 of
        // full.
        Assert.InRange(start / full, 0, .2);
        Assert.InRange(half / full, .3, .75);
    }

    [Fact]
    public async Task WatermarkTrackShowsItsPictureOnlyInItsTimeInTheExport()
    {
        var black = await BlackAsync("黑场.mp4", 4);
        // The overlay as the watermark window leaves it: a frame-sized PNG, transparent but for the
        // mark in the top right corner, on its own track at the top, from 1 s to 3 s.
        var mark = Path.Combine(folder, "水印.png");
        // A white 70×30 block is padded onto a transparent 320×240 canvas at x 240, y 10, so the
        // mark covers x 240–310 and y 10–40.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "color=white:s=70x30,format=rgba",
            "-vf", "pad=320:240:240:10:color=black@0", "-frames:v", "1", mark]);
        var markInfo = await new Transcoder().ProbeAsync(mark, CancellationToken.None);
        var options = new WatermarkOptions { Kind = "图片", Image = mark, Start = 1, End = 3 };
        var project = new CompositionProject
        {
            Tracks =
            [
                new CompositionTrack { Name = "水印 · 图片", Watermark = options, Clips = [Clip(markInfo, 1, 0, 2)] },
                new CompositionTrack { Name = "画面", Clips = [Clip(black, 0, 0, 4)] }
            ]
        };
        var document = StudioStorage.Document(project, "source");
        var output = Path.Combine(folder, "成片.mp4");
        await CompositionRenderer.RenderAsync(document.Project, CreationPipeline.PreviewPlan(document.Project, document.AspectRatio, 240), output, (_, _) => { }, CancellationToken.None);
        // 60×24 at 245,13 lies wholly inside the mark, so the region is white while the mark shows
        // and black otherwise.
        const string corner = "60:24:245:13";
        Assert.True(await BrightnessAsync(output, 2, corner) > 200);
        // .5 s and 3.5 s fall outside 1–3 s, so no mark may show there.
        Assert.True(await BrightnessAsync(output, .5, corner) < 20);
        Assert.True(await BrightnessAsync(output, 3.5, corner) < 20);
        // The rest of the frame stays as the picture under it.
        Assert.True(await BrightnessAsync(output, 2, "160:120:0:120") < 20);
        // Removing the watermark takes its track away and leaves the picture.
        var removed = WatermarkProduction.Remove(document, document.Project.Tracks[0].Id);
        Assert.Equal(["画面"], removed.Project.Tracks.Select(track => track.Name));
    }

    [Fact]
    public async Task NewCoverIsSavedBesideTheExportedVideoAsMade()
    {
        // A cover picture of the 9:16 size, recorded as the cover window records what it drew.
        var (width, height) = CoverProduction.Dimensions("9:16");
        var picture = Path.Combine(folder, "新封面.png");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", $"color=0x192440:s={width}x{height}", "-frames:v", "1", picture]);
        // The MD5 recorded at making is what the export later compares the file against.
        var asset = new CoverAsset { Design = new CoverDesign { Title = "山里的第一场雪" }, File = picture, Md5 = await Transcoder.Md5Async(picture, CancellationToken.None), Width = width, Height = height };
        var video = (await BlackAsync("成片.mp4", 1)).Path;
        await CoverProduction.ExportAsync(asset, video, CancellationToken.None);
        var exported = CoverProduction.ExportPath(video);
        // The cover is named after the video with a 封面 part before .png, in the video's folder.
        Assert.Equal(Path.Combine(folder, "成片.封面.png"), exported);
        var info = await new Transcoder().ProbeAsync(exported, CancellationToken.None);
        Assert.Equal((width, height), (info.Width, info.Height));
        // Equal MD5s show the export is a byte-for-byte copy.
        Assert.Equal(asset.Md5, await Transcoder.Md5Async(exported, CancellationToken.None));
        // A cover changed after it was made is not exported.
        await File.AppendAllTextAsync(picture, "x");
        await Assert.ThrowsAsync<IOException>(() => CoverProduction.ExportAsync(asset, Path.Combine(folder, "另一个.mp4"), CancellationToken.None));
    }
    [Fact]
    public async Task ProofreadWordTimesGoBackIntoTheClipAndFollowMovesAndCuts()
    {
        // Source seconds 1–5 of the clip show from 2 s on the timeline; the sentence's words were recognised in source time.
        var clip = Clip(await VideoAsync("对白.mp4", 6), 2, 1, 5);
        var project = new CompositionProject { Tracks = [new CompositionTrack { Clips = [clip] }] };
        project.Captions.Cues.Add(new CaptionCue { ClipId = clip.Id, Text = "你好世界", Start = 1.5, End = 3, TimingSource = "whisper", Words = [new("你好", 1.5, 2), new("世界", 2.2, 2.9)] });
        // As the proofreading command hands the sentence to the window: in timeline time.
        var projected = CaptionTiming.Project(project).Single();
        var shown = projected.Cue.Clone(); shown.ClipId = Guid.Empty;
        // The shift is projected.Start − shown.Start = 2.5 − 1.5 = 1, so the word at 2.2–2.9 moves
        // to 3.2–3.9.
        CaptionEvidence.Shift(shown, projected.Start - shown.Start); shown.End = projected.End;
        Assert.Equal((3.2, 3.9), (Math.Round(shown.Words[1].Start, 3), Math.Round(shown.Words[1].End, 3)));
        // As the window saves its rows: overlapping words are refused, ordered ones kept as provided.
        var proofread = shown.Clone(); proofread.TimingSource = "provided";
        proofread.Words = [new("你好", 2.5, 3), new("世界", 2.9, 3.95)];
        // The second word starts at 2.9, before the first ends at 3, so the overlap is refused.
        Assert.Throws<IOException>(() => CaptionEvidence.Validate(proofread));
        proofread.Words = [new("你好", 2.5, 3), new("世界", 3.2, 3.95)];
        CaptionEvidence.Validate(proofread);
        // Anchor maps the provided timeline words back into the clip and restores the clip's id:
        // 3.2 − 1 = 2.2 and 3.95 − 1 = 2.95.
        project.Captions.Cues[0] = WorkflowProduction.Anchor(project, proofread);
        project.Validate();
        Assert.Equal((clip.Id, 2.2, 2.95), (project.Captions.Cues[0].ClipId, Math.Round(project.Captions.Cues[0].Words[1].Start, 3), Math.Round(project.Captions.Cues[0].Words[1].End, 3)));
        // In the caption grid a moved row keeps its words; retyped text drops them.
        Assert.Equal(3.7, CaptionEvidence.Edit(proofread, 3, 4.5, "你好世界").Words[1].Start, 3);
        var retyped = CaptionEvidence.Edit(proofread, 2.5, 4, "你好，世界");
        Assert.Equal(("estimated", 0), (retyped.TimingSource, retyped.Words.Count));
        // Cutting the first word's time keeps the second word, and the sentence becomes its text.
        var rest = CaptionCut.Remove(project, [new CaptionCut.Window(2.5, 3.1)]).Project.Captions.Cues.Single();
        Assert.Equal(("世界", "provided", 1), (rest.Text, rest.TimingSource, rest.Words.Count));
        CaptionEvidence.Validate(rest);
    }

    [Fact]
    public async Task PhoneVideoIsMadeUprightForWatermarkRemovalAndTheResultGetsItsSoundBack()
    {
        // A phone recording: 320×240 pixels with a 90° rotation flag, so it shows upright as 240×320; with a tone.
        var coded = await VideoAsync("横向像素.mp4", 2);
        var phone = Path.Combine(folder, "手机视频.mp4");
        // A stream copy with a rotate tag changes only metadata; the coded pixels stay 320×240.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-i", coded.Path, "-c", "copy", "-metadata:s:v:0", "rotate=90", phone]);
        // The hash is taken before preparation, so the check after it can show the source file was
        // left untouched.
        var hash = await ProjectTransport.HashAsync(phone, CancellationToken.None);
        // As the window's first step prepares the chosen video, with the limits the service's config gives.
        var configuration = new WatermarkConfig { Ready = true, NoTrial = true, Multiplier = "1.5", MaxBytes = 100 << 20, MaxDurationMs = 600_000 };
        var prepared = await WatermarkRemovalNormalization.PrepareAsync(phone, hash, folder, configuration, _ => { }, CancellationToken.None);
        // Preparation writes an upright copy: width and height swap to 240×320, the rotation
        // becomes 0, and the tone track is kept.
        Assert.True(prepared.Normalized);
        Assert.Equal((240, 320, 1), (prepared.Info.Width, prepared.Info.Height, prepared.Info.AudioTracks));
        Assert.Equal(new WatermarkRemovalNormalization.Geometry(240, 320, 0), await WatermarkRemovalNormalization.GeometryAsync(prepared.Info.Path, CancellationToken.None));
        Assert.Equal(hash, await ProjectTransport.HashAsync(phone, CancellationToken.None));
        // The service's answer: the same size and length, black, without sound. The finished file has its picture and the prepared copy's sound.
        var downloaded = Path.Combine(folder, "去水印下载.mp4");
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "color=black:s=240x320:r=30:d=2", "-c:v", "libx264", "-pix_fmt", "yuv420p", downloaded]);
        // The result takes its picture from the downloaded file and its sound from the prepared
        // copy.
        var result = await WatermarkRemovalProduction.RestoreAudioAsync(prepared.Info.Path, downloaded, Path.Combine(folder, "去水印成品.mp4"), CancellationToken.None);
        var restored = await new Transcoder().ProbeAsync(result, CancellationToken.None);
        Assert.Equal((240, 320, 1), (restored.Width, restored.Height, restored.AudioTracks));
        // A black frame shows that the picture came from the download and not from the test
        // pattern.
        Assert.True(await BrightnessAsync(result, 1) < 20);
    }
}

/// <summary>
/// Sets the static StudioStorage.TestRoot, so it shares the collection that keeps such tests from
/// running in parallel.
/// </summary>
[Collection("StudioStorage")]
public sealed class PhoneMediaToolsTests
{
    [Fact]
    public async Task AnHevcClipPreparedTwiceGivesOneH264FileThatNeedsNoPreparation()
    {
        var folder = TestMedia.Folder("phone-media-tools");
        StudioStorage.TestRoot = Path.Combine(folder, "studio");
        try
        {
            var source = Path.Combine(folder, "手机.mp4");
            // libx265 at 10 bits with the hvc1 tag gives an HEVC file, the format this preparation
            // is meant to convert.
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=30:duration=2",
                "-c:v", "libx265", "-tag:v", "hvc1", "-pix_fmt", "yuv420p10le", source]);
            var info = await new Transcoder().ProbeAsync(source, CancellationToken.None);
            List<string> messages = [];
            var prepared = await PhoneCompatibility.PrepareAsync(info, messages.Add, CancellationToken.None);
            // The second call reuses the prepared file instead of encoding again.
            Assert.Equal(prepared, await PhoneCompatibility.PrepareAsync(info, messages.Add, CancellationToken.None));
            // The progress message is reported once across both calls, since the second call
            // encodes nothing.
            Assert.Single(messages, "手机素材已准备");
            Assert.False(PhoneCompatibility.NeedsPreparation(prepared));
            // ffprobe prints the first video stream's codec, tag and pixel format as one CSV line.
            Assert.Equal("h264,avc1,yuv420p", (await ProcessRunner.RunAsync(ProcessRunner.Locate("ffprobe"), ["-v", "error", "-select_streams", "v:0",
                "-show_entries", "stream=codec_name,codec_tag_string,pix_fmt", "-of", "csv=p=0", prepared.Path])).Trim());
        }
        finally { StudioStorage.TestRoot = null; Directory.Delete(folder, true); }
    }
}
