/*
 * Makes a new project in which chosen video clips play at a new speed and pitch. ApplyAsync cuts
 * the timeline into ranges for the chosen clips and for the gaps between them. It renders each
 * range of the whole composition to a file and runs ffmpeg over the changed ranges, using setpts
 * for video and AudioFilter for audio, with optional black breaks from InsertBlackAsync. The
 * results are laid end to end on one track. File names come from a hash of the inputs, so
 * unchanged work is reused, and each output is only moved into place after a probe check.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class RhythmProduction
{
    internal static string AudioFilter(double speed, int semitones)
    {
        Func<double, string> n = FrameAdjustment.Number;
        // asetrate scales pitch and speed together by the pitch factor, and atempo then corrects
        // the speed by speed/pitch. With speed 1 and 12 semitones, pitch is 2, asetrate is 96000
        // and tempo is 0.5.
        var pitch = Math.Pow(2, semitones / 12d); var tempo = speed / pitch;
        var filters = new List<string> { "aresample=48000", "asetrate=" + n(48000 * pitch), "aresample=48000" };
        // Each atempo stays within 0.5 to 2, so extreme tempos are chained. With speed 0.5 and 12
        // semitones, tempo is 0.25, which gives atempo=0.5 twice.
        while (tempo < 0.5) { filters.Add("atempo=0.5"); tempo /= 0.5; }
        while (tempo > 2) { filters.Add("atempo=2"); tempo /= 2; }
        filters.Add("atempo=" + n(tempo));
        return string.Join(',', filters);
    }
    internal static async Task<CompositionDocument> ApplyAsync(CompositionDocument document, RhythmOptions options, string folder, Action<string> progress, CancellationToken token)
    {
        document.Validate(); document.Project.Validate(false); options.Validate();
        var project = document.Project;
        var clips = project.Clips.Where(c => options.Clips.Contains(c.Id)).OrderBy(c => c.At).ToArray();
        // A count mismatch means an id that is missing from the project or listed twice. Any
        // locked track that holds clips blocks the whole run.
        if (clips.Length != options.Clips.Count || clips.Any(c => c.Info.Kind != MediaKind.Video) || project.Tracks.Any(t => t.Locked && t.Clips.Count > 0))
            throw new IOException("请选择视频片段，并先解锁轨道；处理时会同步调整所在时间段的所有画面与声音。");
        var ranges = new List<(double Start, double End, bool Changed)>();
        var cursor = 0d;
        // With clips at 0–5 and 8–12 and a 20 s project, this gives (0,5,changed), (5,8),
        // (8,12,changed) and (12,20). Gaps shorter than 0.034 s are dropped, and overlaps beyond
        // 0.001 s are rejected.
        foreach (var clip in clips)
        {
            if (clip.At < cursor - .001) throw new IOException("所选片段的时间有重叠，请分次调整。");
            if (clip.At - cursor >= .034) ranges.Add((cursor, clip.At, false));
            ranges.Add((clip.At, clip.TimelineEnd, true));
            cursor = clip.TimelineEnd;
        }
        if (project.Duration - cursor >= .034) ranges.Add((cursor, project.Duration, false));
        Directory.CreateDirectory(folder);
        var target = new CompositionProject { Engaged = true, Cover = project.Cover, Rights = project.Clone().Rights, Tracks = [new() { Name = "节奏调整" }] };
        var plan = CreationPipeline.PreviewPlan(project, document.AspectRatio, 720) with { BitrateMbps = 10 };
        double start = 0;
        var index = 0;
        while (index < ranges.Count)
        {
            token.ThrowIfCancellationRequested();
            var range = ranges[index];
            // The key covers the project, options, range and plan. Any change in them produces new
            // file names, while identical inputs reuse files already in the folder.
            var key = DubbingProject.Hash(JsonSerializer.Serialize(new { Version = 3, project, options, Range = new { range.Start, range.End, range.Changed }, plan }, JsonStore.Options));
            var source = Path.Combine(folder, key + "-source.mp4");
            if (!File.Exists(source)) await CompositionRenderer.RenderAsync(project, plan, source, (s, _) => progress(s), token, true, range.Start, range.End - range.Start);
            var output = source;
            if (range.Changed)
            {
                output = Path.Combine(folder, key + "-changed.mp4");
                var temporary = output + ".partial.mp4";
                if (!File.Exists(output))
                {
                    progress($"调整节奏与音调 {index + 1}/{ranges.Count}");
                    var speed = options.Speed;
                    // A 10 s range at speed 2 becomes 5 s.
                    var duration = (range.End - range.Start) / speed;
                    Func<double, string> n = FrameAdjustment.Number;
                    // Smooth mode pads the end with 3 s of cloned frames before interpolating to
                    // 30 fps, and -t cuts the padding off again. Otherwise the output is fixed at
                    // 25 fps.
                    var image = (options.Smooth ? "tpad=stop_mode=clone:stop=3," : "") + "setpts=(PTS-STARTPTS)/" + n(speed) +
                        (options.Smooth ? ",minterpolate=fps=30:mi_mode=mci:mc_mode=aobmc:me_mode=bidir:vsbmc=1" : ",fps=25");
                    try
                    {
                        // apad followed by atrim forces the audio to exactly the new video
                        // duration.
                        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", source,
                            "-vf", image, "-af", "asetpts=PTS-STARTPTS," + AudioFilter(speed, options.Semitones) + ",apad,atrim=duration=" + n(duration),
                            "-t", n(duration), "-r", options.Smooth ? "30" : "25", "-fps_mode", "cfr", "-c:v", "libx264", "-preset", "fast",
                            "-pix_fmt", "yuv420p", "-b:v", "10M", "-c:a", "aac", "-ar", "48000", "-map_metadata", "-1", temporary], folder, token);
                        var info = await new Transcoder().ProbeAsync(temporary, token);
                        // The output must be within 0.12 s of the expected length and carry
                        // exactly one audio track.
                        if (Math.Abs(info.Duration - duration) > .12 || info.AudioTracks != 1) throw new IOException("调整后的画面与声音时长没有对齐，请重试。");
                        // The move happens only after the check, and finally removes a leftover
                        // partial file on failure or cancellation.
                        token.ThrowIfCancellationRequested(); File.Move(temporary, output);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
            }
            if (range.Changed && options.BlackFrames) output = await InsertBlackAsync(output, folder, progress, token);
            var info2 = await new Transcoder().ProbeAsync(output, token);
            // Probed durations are used for placement, so each clip starts where the previous file
            // really ends.
            target.Tracks[0].Clips.Add(new(Guid.NewGuid(), output, info2, start, 0, info2.Duration, false));
            start += info2.Duration; index++;
        }
        target.Validate(false);
        return StudioStorage.Document(target, document.AspectRatio, 0, document.Library.Concat(target.Clips.Select(c => c.Info)));
    }
    /// <summary>
    /// Cuts the video into 10 s pieces and puts 0.04 s of black picture and silence between them.
    /// For a 25 s source this means 3 pieces, 2 breaks and 0.08 s of added length. Sources of 10 s
    /// or less come back unchanged, and anything over 60 pieces is rejected.
    /// </summary>
    internal static async Task<string> InsertBlackAsync(string source, string folder, Action<string> progress, CancellationToken token)
    {
        var engine = new Transcoder();
        var info = await engine.ProbeAsync(source, token);
        var count = (int)Math.Ceiling(info.Duration / 10);
        if (count <= 1) return source; if (count > 60) throw new IOException("黑色过渡单次支持10分钟，请先分段处理。");
        // The cache name hashes the source path together with the probed Stamp.
        var output = Path.Combine(folder, DubbingProject.Hash(source + info.Stamp) + "-black.mp4");
        if (File.Exists(output)) return output;
        var filter = new List<string> { $"[0:v]split={count}" + string.Concat(Enumerable.Range(0, count).Select(i => $"[sv{i}]")), $"[0:a]asplit={count}" + string.Concat(Enumerable.Range(0, count).Select(i => $"[sa{i}]")) };
        var order = new List<string>();
        Func<double, string> n = FrameAdjustment.Number;
        for (var i = 0; i < count; i++)
        {
            // The last piece stops at the source duration instead of a full 10 s.
            var end = Math.Min(info.Duration, (i + 1) * 10d);
            filter.Add($"[sv{i}]trim=start={i * 10}:end={n(end)},setpts=PTS-STARTPTS[v{i}]");
            filter.Add($"[sa{i}]atrim=start={i * 10}:end={n(end)},asetpts=PTS-STARTPTS[a{i}]");
            order.Add($"[v{i}][a{i}]");
            if (i != count - 1)
            {
                // The black clip matches the source frame size, and its silent stereo audio keeps
                // both streams paired for concat.
                filter.Add($"color=c=black:s={info.Width}x{info.Height}:r=25:d=0.04[bv{i}]");
                filter.Add("anullsrc=r=48000:cl=stereo:d=0.04[ba" + i + "]"); order.Add($"[bv{i}][ba{i}]");
            }
        }
        // concat joins 2·count−1 segments in timeline order.
        filter.Add(string.Concat(order) + $"concat=n={order.Count}:v=1:a=1[outv][outa]");
        var temporary = output + ".partial.mp4";
        progress("加入短暂黑色过渡，同步保留完整声音");
        try
        {
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-y", "-i", source, "-filter_complex_threads", "2", "-filter_complex", string.Join(';', filter),
                "-map", "[outv]", "-map", "[outa]", "-c:v", "libx264", "-preset", "fast", "-r", "25", "-pix_fmt", "yuv420p", "-b:v", "10M", "-c:a", "aac", temporary], folder, token);
            var measured = await engine.ProbeAsync(temporary, token);
            // The expected length is the source duration plus 0.04 s per break, within a 0.09 s
            // tolerance.
            if (Math.Abs(measured.Duration - info.Duration - (count - 1) * .04) > .09) throw new IOException("黑色过渡时长检查未通过，请重试。");
            token.ThrowIfCancellationRequested(); File.Move(temporary, output); return output;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
