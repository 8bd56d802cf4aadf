using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// Media and project work around the local helper: working copies of clips, the project's voice
/// audio, putting processed video back on the timeline, and applying alignment and speakers to the
/// captions.
/// </summary>
internal static class AdvancedProduction
{
    private sealed record AlignedCue(Guid Id, double Start, double End, List<CaptionWord>? Words);

    /// <summary>Invariant number text for ffmpeg arguments and helper requests: 0.5, 12, 1.25.</summary>
    internal static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    internal static string Name(AdvancedEntry entry) => entry switch
    {
        AdvancedEntry.Alignment => "精确对齐",
        AdvancedEntry.Diarization => "说话人分离",
        AdvancedEntry.Tracking => "人物跟踪",
        AdvancedEntry.SubtitleRemoval => "硬字幕清除",
        AdvancedEntry.ShortVideoPackage => "发布素材包",
        _ => throw new ArgumentException("未知的本机功能。")
    };

    /// <summary>
    /// Writes the clip's used range as it plays (a reversed clip comes out forward in play order)
    /// with square pixels, keeping its sound. The picture is not cropped or turned, so boxes drawn
    /// on a source frame match the copy. A finished copy of the same range is reused.
    /// </summary>
    internal static async Task<string> VideoAsync(CompositionClip clip, string folder, CancellationToken token)
    {
        if (clip.Info.Kind != MediaKind.Video) throw new IOException("请选择视频片段。");
        var engine = new Transcoder();
        if (await engine.ProbeAsync(clip.Source, token) != clip.Info) throw new IOException("素材已经改变，请重新导入后再处理。");
        Directory.CreateDirectory(folder);
        var output = Path.Combine(folder, "工作副本_" + CreatorProduction.Key(new { clip.Info, clip.Start, clip.End, clip.Reversed })[..16] + ".mp4");
        if (File.Exists(output)) return output;
        var partial = output + ".partial.mp4";
        var filters = new List<string>();
        if (clip.Info.Interlaced) filters.Add("bwdif=mode=send_frame:parity=auto:deint=interlaced");
        filters.Add("scale=trunc(iw*sar/2)*2:trunc(ih/2)*2,setsar=1");
        if (clip.Reversed) filters.Add("reverse");
        var arguments = new List<string> { "-v", "error", "-nostdin", "-y", "-ss", N(clip.Start), "-t", N(clip.Duration), "-i", clip.Source,
            "-map", "0:v:0", "-map", "0:a?", "-vf", string.Join(',', filters), "-r", N(clip.Info.Fps), "-c:v", "libx264", "-preset", "veryfast",
            "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k" };
        if (clip.Reversed && clip.Info.AudioTracks > 0) arguments.AddRange(["-af", "areverse"]);
        arguments.AddRange(["-movflags", "+faststart", partial]);
        try
        {
            await ProcessRunner.RunAsync(engine.Ffmpeg, arguments, folder, token);
            var info = await engine.ProbeAsync(partial, token);
            // The copy may differ from the range by two frames or 0.12 s, whichever is larger.
            if (Math.Abs(info.Duration - clip.Duration) > Math.Max(.12, 2 / clip.Info.Fps) || info.AudioTracks != clip.Info.AudioTracks)
                throw new IOException("工作副本的时长或声音与片段不一致，请重新导入素材。");
            token.ThrowIfCancellationRequested();
            File.Move(partial, output, true);
            return output;
        }
        finally { File.Delete(partial); }
    }

    /// <summary>
    /// The sound the project actually plays (unmuted tracks and clips, at their timeline places),
    /// mixed to one 16 kHz WAV from 0 to the project's end.
    /// </summary>
    internal static async Task<string> AudioAsync(CompositionProject project, string folder, CancellationToken token)
    {
        var mix = new DubbingProject { Original = project.Clone(), Folder = Path.GetFullPath(folder) };
        await DubbingProduction.ExtractOriginalAsync(mix, token);
        return mix.OriginalAudio;
    }

    /// <summary>
    /// Puts the processed file in place of the clip's range. The file covers the range as it
    /// played, so the clip now starts at 0, plays forward and keeps its place, length and captions.
    /// A tracking result is already reframed, so the clip's own crop and turn are dropped.
    /// checkSource re-probes the original first; callers that verified it themselves pass false.
    /// </summary>
    internal static async Task<CompositionProject> ReplaceVideoAsync(CompositionProject project, Guid clipId, string output, bool tracking, CancellationToken token, bool checkSource = true)
    {
        var clip = project.Clips.SingleOrDefault(c => c.Id == clipId) ?? throw new IOException("所选片段已不在项目中。");
        if (project.Tracks.Single(t => t.Clips.Any(c => c.Id == clipId)).Locked) throw new IOException("请先解锁所选片段所在的轨道。");
        var engine = new Transcoder();
        if (checkSource && await engine.ProbeAsync(clip.Source, token) != clip.Info) throw new IOException("素材已经改变，请重新导入后再处理。");
        var info = await engine.ProbeAsync(output, token);
        if (info.Kind != MediaKind.Video || info.Hdr || Math.Abs(info.Duration - clip.Duration) > Math.Max(.15, 2 / clip.Info.Fps) || info.AudioTracks != clip.Info.AudioTracks)
            throw new IOException("处理结果的时长或声音与原片段不一致，原片段已保留。");
        var result = project.Clone();
        var track = result.Tracks.Single(t => t.Clips.Any(c => c.Id == clipId));
        var end = Math.Min(clip.Duration, info.Duration);
        track.Clips[track.Clips.FindIndex(c => c.Id == clipId)] = clip with
        {
            Source = info.Path, Info = info, Start = 0, End = end, Reversed = false,
            Frame = tracking ? null : clip.Frame,
            FadeIn = Math.Min(clip.FadeIn, end), FadeOut = Math.Min(clip.FadeOut, Math.Max(0, end - Math.Min(clip.FadeIn, end)))
        };
        foreach (var cue in result.Captions.Cues.Where(c => c.ClipId == clipId))
        {
            // Bound cues use source time; they now count from the new file's start. With the clip
            // at 2–6 s, a cue at 3–4 s becomes 1–2 s, or 2–3 s when the clip was reversed.
            double start = clip.Reversed ? clip.End - cue.End : cue.Start - clip.Start, stop = clip.Reversed ? clip.End - cue.Start : cue.End - clip.Start;
            // Word times shift with the cue; reversed speech has no usable word order.
            cue.Words = clip.Reversed ? [] : [.. cue.Words.Select(w => w with { Start = w.Start - clip.Start, End = w.End - clip.Start })];
            if (clip.Reversed) cue.TimingSource = "estimated";
            CaptionEvidence.Trim(cue, Math.Max(0, start), Math.Min(end, stop));
        }
        result.Captions.Cues.RemoveAll(c => c.ClipId == clipId && c.End - c.Start < .034);
        // Notes stay only while their caption still holds the keyword.
        result.Captions.Events.RemoveAll(e => !result.Captions.Cues.Any(c => c.Id == e.CueId && CaptionEvidence.HasKeyword(c, e.Keyword, e.Occurrence)));
        TimelineChapters.Reconcile(project, result);
        ReviewNotes.Reconcile(project, result);
        result.Validate();
        return result;
    }

    /// <summary>
    /// Speakers must lie inside 0..duration (1 ms tolerance), last at least 0.034 s, carry a name
    /// of at most 20 characters and not overlap one another.
    /// </summary>
    internal static void ValidateSpeakers(List<SpeakerSegment> speakers, double duration)
    {
        if (speakers is null || speakers.Any(s => s is null || !double.IsFinite(s.Start) || !double.IsFinite(s.End)
            || s.Start < 0 || s.End > duration + .001 || s.End - s.Start < .034 || string.IsNullOrWhiteSpace(s.Speaker) || s.Speaker.Trim().Length > 20))
            throw new ArgumentException("说话人区间需位于项目时长内，至少0.034秒，说话人名称为1至20字。");
        var ordered = speakers.OrderBy(s => s.Start).ToArray();
        if (ordered.Zip(ordered.Skip(1)).Any(pair => pair.First.End > pair.Second.Start + .001))
            throw new ArgumentException("说话人区间不能重叠，请调整起止时间。");
    }

    /// <summary>
    /// Each caption gets the speaker who talks longest during it on the timeline; a caption no
    /// speaker overlaps gets none. The project given is not changed.
    /// </summary>
    internal static CompositionProject ApplySpeakers(CompositionProject project, List<SpeakerSegment> speakers)
    {
        var result = project.Clone();
        foreach (var caption in CaptionTiming.Project(result).ToList())
        {
            var best = speakers.GroupBy(s => s.Speaker.Trim())
                .Select(g => (Speaker: g.Key, Seconds: g.Sum(s => Math.Max(0, Math.Min(s.End, caption.End) - Math.Max(s.Start, caption.Start)))))
                .Where(item => item.Seconds > 0).OrderByDescending(item => item.Seconds).FirstOrDefault();
            caption.Cue.Speaker = best.Speaker ?? "";
        }
        return result;
    }

    /// <summary>
    /// Applies the helper's "cues" (timeline times, with word times) to the captions with the same
    /// id, converted back to each caption's own time. Words are kept only when they spell the
    /// caption's text; a caption on a reversed clip keeps its new range without words.
    /// </summary>
    internal static CompositionProject ApplyAlignment(CompositionProject basis, JsonElement result)
    {
        var aligned = result.GetProperty("cues").Deserialize<List<AlignedCue>>(AdvancedRuntime.Json) ?? [];
        var project = basis.Clone();
        var clips = project.Clips.ToDictionary(c => c.Id);
        foreach (var item in aligned)
        {
            var cue = project.Captions.Cues.FirstOrDefault(c => c.Id == item.Id);
            if (cue is null || !double.IsFinite(item.Start) || !double.IsFinite(item.End) || item.End - item.Start < .034) continue;
            var words = item.Words ?? [];
            // Timeline time t maps to source time Start + (t − At), or End − (t − At) when reversed;
            // the range is kept inside the clip, or inside the project for unbound captions.
            Func<double, double> local = t => t;
            double low = 0, high = project.Duration;
            bool reversed = false;
            if (cue.ClipId != Guid.Empty)
            {
                if (!clips.TryGetValue(cue.ClipId, out var clip)) continue;
                reversed = clip.Reversed;
                (low, high) = (clip.Start, clip.End);
                local = t => clip.Reversed ? clip.End - (t - clip.At) : clip.Start + (t - clip.At);
            }
            double start = Math.Clamp(local(reversed ? item.End : item.Start), low, high), end = Math.Clamp(local(reversed ? item.Start : item.End), low, high);
            if (end - start < .034) continue;
            cue.Start = start;
            cue.End = end;
            List<CaptionWord> mapped = [.. words.Select(w => w with { Start = Math.Clamp(local(w.Start), start, end), End = Math.Clamp(local(w.End), start, end) })];
            cue.Words = !reversed && string.Concat(words.Select(w => w.Text)) == cue.Text && mapped.All(w => w.End > w.Start) ? mapped : [];
            cue.TimingSource = "whisperx";
        }
        project.Validate(false);
        return project;
    }

    /// <summary>
    /// A copy of the audio in which only the chosen speaker's ranges are heard; everything else is
    /// silent, so the file keeps the audio's length and timing.
    /// </summary>
    internal static async Task<string> ExportSpeakerAsync(string audio, List<SpeakerSegment> speakers, string speaker, string folder, CancellationToken token)
    {
        var ranges = speakers.Where(s => s.Speaker.Trim() == speaker.Trim()).OrderBy(s => s.Start).ToArray();
        if (ranges.Length == 0) throw new ArgumentException("所选说话人没有可导出的区间。");
        Directory.CreateDirectory(folder);
        var output = Path.Combine(folder, "说话人区间.wav");
        var gate = string.Join('+', ranges.Select(s => $"between(t,{N(s.Start)},{N(s.End)})"));
        var partial = output + ".partial.wav";
        try
        {
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", audio, "-map", "0:a:0",
                "-af", $"volume='if({gate},1,0)':eval=frame", "-c:a", "pcm_s16le", partial], folder, token);
            token.ThrowIfCancellationRequested();
            File.Move(partial, output, true);
            return output;
        }
        finally { File.Delete(partial); }
    }
}
