/*
 * Redoes one part of a composition: a single dubbed sentence, one video clip, or the cover. Each
 * operation returns a validated clone of the document with the change applied. Work is kept in the
 * given folder so a repeated call can resume without paying again: a task file, outputs named by
 * content hash, and a saved LocalVideoGeneration record. VideoAsync either takes a supplied
 * replacement or generates one through TornerexClient. It then hands the file to
 * ReplaceVideoAsync, which renders it to the clip's exact length and frame plan.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// Inputs for one redo. VoiceAsync reads ClipId, Text and Voice, and VideoAsync reads ClipId, Text,
/// Model, Replacement and PreserveSound.
/// </summary>
internal sealed class LocalRedoOptions
{
    public Guid ClipId { get; set; }
    public string Kind { get; set; } = "voice";
    public string Text { get; set; } = "";
    public DubbingVoice Voice { get; set; } = new("male-qn-qingse", "清澈男声", false);
    public string Model { get; set; } = "";
    /// <summary>
    /// An empty value makes VideoAsync generate a new picture instead of using an existing file.
    /// </summary>
    public string Replacement { get; set; } = "";
    public bool PreserveSound { get; set; } = true;
    public CoverDesign Cover { get; set; } = new();
}

/// <summary>生成过程可恢复状态。已提交任务不得重复提交。</summary>
internal sealed class LocalVideoGeneration
{
    /// <summary>
    /// Hash of text, model, clip, duration and aspect ratio; once set, a call with a different hash
    /// is refused.
    /// </summary>
    public string Identity { get; set; } = "";
    /// <summary>
    /// Goes 未提交, then 提交未确认 just before submitting, then 已提交 once a task id exists, then 已完成 after
    /// download.
    /// </summary>
    public string State { get; set; } = "未提交";
    public string TaskId { get; set; } = "";
}

/// <summary>局部重做：版本检查、复用成品、逐句计费安全。</summary>
internal static class LocalRedoProduction
{
    /// <summary>
    /// Invariant culture with up to six decimals and no trailing zeros, so 3 gives "3" and 2.5
    /// gives "2.5". This keeps ffmpeg arguments free of locale commas.
    /// </summary>
    private static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    /// <summary>
    /// Regenerates speech for one dubbed sentence and fits it to the clip's slot. It then points
    /// the clip at the new audio and rebuilds that clip's caption cues.
    /// </summary>
    internal static async Task<CompositionDocument> VoiceAsync(
        CompositionDocument document, LocalRedoOptions options, string folder,
        IDubbingSpeech speech, CancellationToken token)
    {
        document.Validate();
        var project = document.Project;
        var clip = project.Clips.FirstOrDefault(c => c.Id == options.ClipId)
            ?? throw new ArgumentException("请选择需要重做的配音句子。");
        // Single throws unless exactly one track holds the clip.
        var track = project.Tracks.Single(t => t.Clips.Contains(clip));
        if (!track.AudioOnly || track.Locked) throw new ArgumentException("请选择未锁定的配音轨道。");
        if (project.DubbingTask.Length == 0) throw new ArgumentException("当前项目没有可逐句重做的配音任务。请先使用替换配音生成配音。");
        var stableDubbing = await DubbingProject.LoadAsync(project.DubbingTask);
        var stableSentence = stableDubbing.Sentences.SingleOrDefault(s => s.Id == clip.Id)
            ?? throw new ArgumentException("这段声音不属于当前配音任务，请选择配音句子。");
        // The clip must be untrimmed and forward. Start must be within 1 ms of 0 and End within 1
        // ms of the media duration.
        if (Math.Abs(clip.Start) > .001 || Math.Abs(clip.End - clip.Info.Duration) > .001 || clip.Reversed)
            throw new ArgumentException("这句配音已经裁剪或倒放。请先恢复完整句子，再局部重做。");
        if (string.IsNullOrWhiteSpace(options.Text) || options.Text.Length > 1000)
            throw new ArgumentException("单句文字需为1至1000字。");
        var dubbingFile = Path.Combine(folder, "配音任务.json");
        DubbingProject dubbing;
        // A task file already in the folder means an earlier attempt is resumed. Otherwise the
        // stable task is moved to this folder, and its sentence gets a new revision and is reset
        // to ungenerated.
        bool resume = File.Exists(dubbingFile);
        if (resume) dubbing = await DubbingProject.LoadAsync(dubbingFile);
        else
        {
            dubbing = stableDubbing;
            dubbing.Folder = folder;
            stableSentence.Revision++;
            stableSentence.State = "未生成";
        }
        var sentence = dubbing.Sentences.Single(s => s.Id == clip.Id);
        // A resumed attempt must keep the same trimmed text and voice, so one folder never mixes
        // two plans.
        if (resume && (sentence.Text != options.Text.Trim() || sentence.VoiceOverride != options.Voice))
            throw new ArgumentException("这次重做已经开始，请先完成或新建重做任务再修改方案。");
        sentence.Text = options.Text.Trim(); sentence.VoiceOverride = options.Voice;
        // The sentence is placed at the clip's timeline position and its recording fields are
        // cleared before generation.
        sentence.At = clip.At; sentence.Recording = ""; sentence.RecordingStamp = "";
        Directory.CreateDirectory(folder);
        await DubbingProduction.GenerateSentenceAsync(dubbing, sentence, speech, token);
        // Allows 40 ms of overrun, so a 3 s slot accepts up to 3.04 s. Longer audio fails after
        // generation, and the document is left unchanged.
        if (sentence.Duration > clip.Duration + .04)
            throw new ArgumentException(
                $"新配音长 {sentence.Duration:0.##} 秒，此处只有 {clip.Duration:0.##} 秒。已生成声音保留，请缩短文字或延长这句画面后新建重做任务；其他内容未修改。");
        var source = await Transcoder.Md5Async(sentence.AudioFile, token);
        // The name comes from the audio's MD5 and the slot duration, so the same take in the same
        // slot reuses the file.
        var key = CreatorProduction.Key(new { source, duration = clip.Duration });
        var output = Path.Combine(folder, "单句替换_" + key[..16] + ".wav");
        // apad then atrim pads with silence and cuts to the slot, so 2.7 s of speech in a 3 s slot
        // becomes exactly 3 s.
        if (!File.Exists(output))
            await DubbingProduction.FilterAsync(sentence.AudioFile, output,
                "apad,atrim=duration=" + N(clip.Duration), token);
        var voiceInfo = await new Transcoder().ProbeAsync(output, token);
        // Edits go to the clone, so the track is looked up again there by id.
        var next = Clone(document);
        var liveProject = next.Project;
        var liveTrack = liveProject.Tracks.Single(t => t.Id == track.Id);
        liveTrack.Clips[liveTrack.Clips.FindIndex(c => c.Id == clip.Id)] =
            clip with { Source = output, Info = voiceInfo, Start = 0, End = Math.Min(voiceInfo.Duration, clip.Duration) };
        // Old cues for this clip and the events referencing them are removed before cues built
        // from the new sentence are added.
        var removed = liveProject.Captions.Cues.Where(c => c.ClipId == clip.Id).Select(c => c.Id).ToHashSet();
        liveProject.Captions.Cues.RemoveAll(c => removed.Contains(c.Id));
        liveProject.Captions.Events.RemoveAll(e => removed.Contains(e.CueId));
        liveProject.Captions.Cues.AddRange(WorkflowProduction.FromSentences(liveProject, [sentence]));
        CaptionBindings.Resolve(liveProject);
        // Later redos then load this redo's task file as the stable task.
        liveProject.DubbingTask = dubbing.FileName;
        TimelineChapters.Reconcile(project, liveProject);
        // DistinctBy keeps the first entry per path, ignoring case, so an existing library entry
        // wins over the new probe.
        next.Library = next.Library.Append(voiceInfo).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
        next.Validate();
        return next;
    }

    /// <summary>
    /// Gets a replacement picture for one video clip, either supplied or generated, then passes it
    /// to ReplaceVideoAsync.
    /// </summary>
    internal static async Task<CompositionDocument> VideoAsync(
        CompositionDocument document, LocalRedoOptions options, string folder,
        Action<string>? progress, CancellationToken token, TornerexClient? client = null)
    {
        document.Validate();
        var clip = document.Project.Clips.FirstOrDefault(c => c.Id == options.ClipId)
            ?? throw new ArgumentException("请选择需要替换的画面片段。");
        if (clip.Info.Kind != MediaKind.Video || document.Project.Tracks.Single(t => t.Clips.Contains(clip)).Locked)
            throw new ArgumentException("请选择未锁定的视频片段。");
        Directory.CreateDirectory(folder);
        var replacement = options.Replacement;
        if (replacement.Length == 0)
        {
            // Generation needs a 1 to 10 s clip, 1 to 2000 characters of text and a model whose
            // purpose is "video".
            if (clip.Duration is < 1 or > 10 || string.IsNullOrWhiteSpace(options.Text)
                || options.Text.Length > 2000 || TornerexCatalog.Resolve(options.Model)?.Purpose != "video")
                throw new ArgumentException("生成画面支持1至10秒片段，请填写画面说明并选择画面服务。");
            var path = Path.Combine(folder, "局部画面.json");
            var state = await StudioStorage.ReadAsync(path, () => new LocalVideoGeneration());
            var key = CreatorProduction.Key(new
            {
                text = options.Text, model = options.Model, clip = clip.Id, duration = clip.Duration, document.AspectRatio
            });
            if (state.Identity.Length > 0 && state.Identity != key)
                throw new ArgumentException("画面生成已经开始，请先完成本次任务。新的画面方案请新建重做任务。");
            state.Identity = key;
            replacement = Path.Combine(folder, "新画面.mp4");
            // An already downloaded file skips the service entirely, including client creation.
            if (!File.Exists(replacement))
            {
                client ??= new TornerexClient(
                    AiAccountSetup.Key(AiService.Tornerex, default));
                if (state.TaskId.Length == 0)
                {
                    // The unconfirmed state is saved with CancellationToken.None before
                    // submitting. A crash or cancel mid-submit therefore leaves 提交未确认, and the
                    // next call refuses to submit again.
                    if (state.State == "提交未确认") throw new IOException("上次画面提交结果尚未确认，请先在服务平台核对。已保留任务，未重复提交。");
                    state.State = "提交未确认"; await JsonStore.SaveAsync(path, state, CancellationToken.None);
                    // "source" becomes 16:9 for landscape clips and 9:16 otherwise; 8.5:16 and
                    // 9.5:16 are sent as 9:16.
                    var preview = document.AspectRatio == "source" ? (clip.Info.DisplayAspect > 1 ? "16:9" : "9:16") : document.AspectRatio;
                    try
                    {
                        // The requested length is at least 4 s, rounded up, so 2.3 s asks for 4
                        // and 6.2 s asks for 7.
                        state.TaskId = await client.SubmitVideoAsync(
                            options.Model, options.Text, preview is "8.5:16" or "9.5:16" ? "9:16" : preview,
                            (int)Math.Ceiling(Math.Max(4, clip.Duration)), token);
                    }
                    catch (BudgetNotSubmittedException)
                    {
                        // Only this exception resets to 未提交 and allows a retry; any other failure
                        // leaves the unconfirmed state.
                        state.State = "未提交"; await JsonStore.SaveAsync(path, state, CancellationToken.None); throw;
                    }
                    state.State = "已提交"; await JsonStore.SaveAsync(path, state, CancellationToken.None);
                }
                // Runs for a new or an earlier saved task id, so a submitted task is downloaded
                // rather than resubmitted.
                await client.DownloadVideoAsync(state.TaskId, replacement, progress, token);
                state.State = "已完成"; await JsonStore.SaveAsync(path, state, token);
            }
        }
        return await ReplaceVideoAsync(document, clip.Id, replacement, options.PreserveSound, folder, token);
    }

    /// <summary>
    /// Renders the replacement to the clip's duration and preview frame plan, optionally keeping
    /// the clip's original sound. It then swaps it into a clone and rebases the clip's caption
    /// cues.
    /// </summary>
    internal static async Task<CompositionDocument> ReplaceVideoAsync(
        CompositionDocument document, Guid clipId, string replacement, bool preserveSound, string folder, CancellationToken token)
    {
        var original = document.Project;
        var clip = original.Clips.Single(c => c.Id == clipId);
        var engine = new Transcoder();
        var info = await engine.ProbeAsync(replacement, token);
        if (info.Kind != MediaKind.Video || info.Hdr) throw new ArgumentException("请选择可以正常播放的视频画面。");
        Directory.CreateDirectory(folder);
        var plan = CreationPipeline.PreviewPlan(original, document.AspectRatio, 720);
        // Any change in clip, probe, sound choice or plan gives a new output name; an identical
        // request reuses the file.
        var key = CreatorProduction.Key(new
        {
            clip, info, preserveSound, plan
        })[..16];
        var output = Path.Combine(folder, "局部替换_" + key + ".mp4");
        // Renders go to a random temp name and become the output only after the duration check.
        var temp = Path.Combine(folder, "局部替换_" + Guid.NewGuid().ToString("N") + ".partial.mp4");
        var arguments = new List<string> { "-v", "error", "-nostdin", "-y", "-filter_complex_threads", "2", "-i", replacement };
        // The last frame is cloned to fill short video and the result is trimmed. A 2 s video for
        // a 3 s clip freezes for 1 s, and a 4 s video for a 2.5 s clip is cut.
        var filters = new List<string>
        {
            "[0:V:0]" + Transcoder.FrameFilter(info, plan)
                + ",fps=30,tpad=stop_mode=clone:stop_duration=" + N(clip.Duration)
                + ",trim=duration=" + N(clip.Duration) + ",setpts=PTS-STARTPTS[v]"
        };
        // With preserveSound the original clip must have audio; otherwise the replacement must.
        bool hasAudio = preserveSound ? clip.Info.AudioTracks > 0 : info.AudioTracks > 0;
        if (hasAudio)
        {
            if (preserveSound)
            {
                // Input seeking reads only the clip's window of the original source, reversed when
                // the clip is reversed.
                arguments.AddRange(["-ss", N(clip.Start), "-t", N(clip.Duration), "-i", clip.Source]);
                filters.Add("[1:a:0]" + (clip.Reversed ? "areverse," : "") + "asetpts=PTS-STARTPTS,apad,atrim=duration=" + N(clip.Duration) + "[a]");
            }
            else filters.Add("[0:a:0]asetpts=PTS-STARTPTS,apad,atrim=duration=" + N(clip.Duration) + "[a]");
        }
        arguments.AddRange(["-filter_complex", string.Join(';', filters), "-map", "[v]"]);
        if (hasAudio) arguments.AddRange(["-map", "[a]", "-c:a", "aac", "-b:a", "160k"]);
        arguments.AddRange([
            "-t", N(clip.Duration), "-c:v", "libx264", "-preset", "veryfast", "-crf", "20",
            "-pix_fmt", "yuv420p", "-threads", "2", "-movflags", "+faststart", temp
        ]);
        try
        {
            if (!File.Exists(output))
            {
                await ProcessRunner.RunAsync(engine.Ffmpeg, arguments, folder, token);
                // The render may differ from the clip by at most 80 ms.
                if (Math.Abs((await engine.ProbeAsync(temp, token)).Duration - clip.Duration) > .08)
                    throw new IOException("新画面时长不匹配，其他片段未修改。");
                // Cancellation is checked before the move, and Move refuses to overwrite.
                token.ThrowIfCancellationRequested(); File.Move(temp, output, false);
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        var revised = await engine.ProbeAsync(output, token);
        var next = Clone(document);
        var track = next.Project.Tracks.Single(t => t.Clips.Any(c => c.Id == clipId));
        var index = track.Clips.FindIndex(c => c.Id == clipId);
        // Reversed is cleared because any reversal of the kept sound is already in the rendered
        // file.
        track.Clips[index] = clip with { Source = output, Info = revised, Start = 0, End = Math.Min(clip.Duration, revised.Duration), Reversed = false };
        // Cue times move from source time to the new file, which starts at 0. For a clip 2 to 7, a
        // cue at 3 to 4 becomes 1 to 2, or 3 to 4 when reversed (5−2, 5−1).
        foreach (var cue in next.Project.Captions.Cues.Where(c => c.ClipId == clipId))
        {
            var start = cue.Start - clip.Start;
            var end = cue.End - clip.Start;
            cue.Start = clip.Reversed ? clip.End - clip.Start - end : start;
            cue.End = clip.Reversed ? clip.End - clip.Start - start : end;
            cue.Words = [];
            cue.TimingSource = "estimated";
        }
        TimelineChapters.Reconcile(original, next.Project);
        ReviewNotes.Reconcile(original, next.Project);
        next.Library = next.Library.Append(revised).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
        next.Validate();
        return next;
    }

    /// <summary>
    /// Each call builds the cover in a fresh random subfolder, so earlier cover files are never
    /// overwritten.
    /// </summary>
    internal static async Task<CompositionDocument> CoverAsync(
        CompositionDocument document, CoverDesign design, string folder, CancellationToken token)
    {
        var next = Clone(document);
        var project = next.Project;
        var cover = await CoverProduction.CreateAsync(design, Path.Combine(folder, Guid.NewGuid().ToString("N")), token);
        project.Cover = cover;
        next.Validate();
        return next;
    }
    private static CompositionDocument Clone(CompositionDocument document) => document.Clone();
}
