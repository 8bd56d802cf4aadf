/*
 * Renders speed changes into new media files and rewrites a composition around them. ApplyAsync
 * maps timeline times through the selected clip's curve, renders each overlapping non-image clip
 * with a derived curve through PrepareAsync, shifts later clips and retimes captions. PrepareAsync
 * retimes video with SpeedCurve.Expression and audio with tempo commands sampled from SpeedAt,
 * then checks the render and caches it beside a JSON probe record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal static class SpeedCurveProduction
{
    internal static async Task<VideoInfo> PrepareAsync(CompositionClip clip, SpeedCurve curve,
        string folder, Action<string> progress, CancellationToken token)
    {
        curve.Validate();
        if (clip.Duration > 600) throw new IOException("曲线变速单次支持10分钟，请先分段处理。");
        var engine = new Transcoder();
        // The stored probe info must still match the source, or the cut points may no longer line
        // up.
        if (await engine.ProbeAsync(clip.Source, token) != clip.Info) throw new IOException("素材已变化，请重新导入。");
        Directory.CreateDirectory(folder);
        // The key covers every input that changes the render, so an identical request can reuse
        // the file.
        var key = CreatorProduction.Key((clip.Source, clip.Info.Stamp, clip.Start, clip.End, clip.Reversed, curve, 1));
        var output = Path.Combine(folder, key + (clip.Info.Kind == MediaKind.Audio ? ".m4a" : ".mp4"));
        var expected = curve.Map(clip.Duration, clip.Duration);
        // A cached render is reused only when its sidecar record equals a fresh probe of the file.
        if (File.Exists(output) && File.Exists(output + ".json") &&
            JsonSerializer.Deserialize<VideoInfo>(await File.ReadAllTextAsync(output + ".json", token),
            JsonStore.Options) is { } cache && cache == await engine.ProbeAsync(output, token)) return cache;
        var commands = "tempo-" + key + ".txt";
        var commandLines = new List<string>();
        // Samples the speed every 0.05 s of clip time as timed atempo commands; the audio filter
        // names this file without its folder.
        for (var time = 0.0; time < clip.Duration; time += .05)
            commandLines.Add(FrameAdjustment.Number(time) + " atempo@curve tempo " +
                FrameAdjustment.Number(curve.SpeedAt(time, clip.Duration)) + ";");
        await File.WriteAllLinesAsync(Path.Combine(folder, commands), commandLines, token);
        // Rendering to a uniquely named file keeps a failed or cancelled run from replacing a good
        // output; finally deletes it.
        var temporary = output + "." + Guid.NewGuid().ToString("N") + Path.GetExtension(output);
        var arguments = new List<string>
        {
            "-v", "error", "-nostdin", "-y", "-ss", FrameAdjustment.Number(clip.Start), "-t",
            FrameAdjustment.Number(clip.Duration), "-i", clip.Source
        };
        // Optional reversal comes first, then timestamps restart at zero so T in the curve
        // expression is clip time; fps resamples the retimed frames to the source rate.
        if (clip.Info.Kind == MediaKind.Video) arguments.AddRange(new[]
        {
            "-map", "0:v:0", "-vf",
            (clip.Reversed ? "reverse," : "") + "setpts=PTS-STARTPTS,setpts='(" +
                curve.Expression(clip.Duration) + ")/TB',fps=" + FrameAdjustment.Number(clip.Info.Fps),
            "-c:v", "libx264", "-crf", "18", "-preset", "fast",
            "-pix_fmt", "yuv420p", "-threads", "4"
        });
        // Audio starts at the first point's speed, follows the command file, and is padded then
        // trimmed to Map's length so it matches the video.
        if (clip.Info.AudioTracks > 0) arguments.AddRange(new[]
        {
            "-map", "0:a", "-af",
            (clip.Reversed ? "areverse," : "") + "asetpts=PTS-STARTPTS,asendcmd=f=" + commands +
                ",atempo@curve=" + FrameAdjustment.Number(curve.Points[0].Speed) +
                ",apad,atrim=duration=" + FrameAdjustment.Number(expected),
            "-c:a", "aac", "-b:a", "192k", "-ar", "48000"
        });
        arguments.AddRange(new[] { "-t", FrameAdjustment.Number(expected), "-movflags",
            "+faststart", "-map_metadata", "-1", "-progress", "pipe:1", "-nostats", temporary });
        try
        {
            await ProcessRunner.RunAsync(engine.Ffmpeg, arguments, folder, token, line =>
            {
                // Progress is out_time over the expected length, held at 99% until the checks
                // finish.
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                    double.TryParse(line.AsSpan(12), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var microseconds))
                    progress("曲线变速 · " + Math.Clamp(microseconds / 1_000_000 / expected * 100,
                        0, 99).ToString("0") + "%");
            });
            cache = await engine.ProbeAsync(temporary, token);
            // Tolerance is 0.15 s plus two frames, e.g. 0.15 + 2/25 = 0.23 s at 25 fps; track
            // count and frame size must match the source.
            if (Math.Abs(cache.Duration - expected) > .15 + 2 / clip.Info.Fps ||
                cache.AudioTracks != clip.Info.AudioTracks ||
                (clip.Info.Kind == MediaKind.Video && (cache.Width != clip.Info.Width ||
                cache.Height != clip.Info.Height)))
                throw new IOException("变速后的画面、声音或时长未通过检查，原片段保留。");
            // Probing the source again stops a file changed during the render from being cached
            // against the old info.
            if (await engine.ProbeAsync(clip.Source, token) != clip.Info)
                throw new IOException("处理中素材已变化。");
            File.Move(temporary, output, true);
            cache = await engine.ProbeAsync(output, token);
            await JsonStore.SaveAsync(output + ".json", cache, token);
            return cache;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static async Task<CompositionDocument> ApplyAsync(CompositionDocument document,
        SpeedCurveOptions options, string folder, Action<string> progress, CancellationToken token)
    {
        document.Validate();
        options.Curve.Validate();
        var project = document.Project;
        // Only one video clip can be the curve's target.
        var selected = project.Clips.SingleOrDefault(c => c.Id == options.ClipId &&
            c.Info.Kind == MediaKind.Video) ?? throw new IOException("请选择一个视频片段。");
        // Everything from the selected start onward moves, so a locked track with content ending
        // after that point blocks the change.
        if (project.Tracks.Any(t => t.Locked && t.Clips.Any(c => c.TimelineEnd > selected.At)))
            throw new IOException("变速会同步调整该时间段的画面、声音和后续位置，请先解锁相关轨道。");
        var curve = options.Curve;
        var newDuration = curve.Map(selected.Duration, selected.Duration);
        var delta = newDuration - selected.Duration;
        // Times before the clip stay, times after shift by the length change, times inside go
        // through the curve; a 10 s clip at 10 s with speed 0.75 rising to 2 becomes about 7.85 s,
        // so 25 s maps to about 22.85 s.
        double Convert(double time) => time <= selected.At ? time :
            time >= selected.TimelineEnd ? time + delta :
            selected.At + curve.Map(time - selected.At, selected.Duration);
        double SpeedAt(double time) => time < selected.At || time > selected.TimelineEnd ? 1 :
            curve.SpeedAt(time - selected.At, selected.Duration);
        foreach (var clip in project.Clips)
        {
            // All clips are checked before any rendering, so nothing is rendered when a clip would
            // end too short or beyond 7200 s.
            if (clip.At < selected.TimelineEnd && clip.TimelineEnd > selected.At &&
                clip.Info.Kind != MediaKind.Image && clip.Duration > 600)
                throw new IOException("曲线变速单次支持10分钟，请先将相关长片段分段。");
            if (Convert(clip.TimelineEnd) > 7200 || Convert(clip.TimelineEnd) - Convert(clip.At) < 0.03233333333333333)
                throw new IOException("变速后有片段过短或总时长超过2小时，请先调整速度或片段范围。");
        }

        var cut = project.Clone();
        var originalClips = project.Clips.ToDictionary(c => c.Id);
        foreach (var track in cut.Tracks)
            for (var i = 0; i < track.Clips.Count; i++)
            {
                var clip = track.Clips[i];
                var at = Convert(clip.At); var end = Convert(clip.TimelineEnd); var duration = end - at;
                if (clip.At < selected.TimelineEnd && clip.TimelineEnd > selected.At)
                {
                    var updated = clip;
                    if (clip.Info.Kind != MediaKind.Image)
                    {
                        // Breakpoints are the curve's points in timeline time, the clip's bounds,
                        // and two times just outside the selected range where speed is 1, so the
                        // derived curve steps to curve speed at the selected edges; at most 12
                        // survive, within the derived limit.
                        var points = curve.Points.Select(p => selected.At + selected.Duration * p.Position / 100)
                            .Concat(new[] { clip.At, clip.TimelineEnd, selected.At - .0001, selected.TimelineEnd + .0001 })
                            .Where(value => value >= clip.At && value <= clip.TimelineEnd)
                            .Distinct().OrderBy(value => value).ToArray();
                        var local = new SpeedCurve { Derived = true,
                            Points = points.Select(time => new SpeedPoint
                            {
                                Position = Math.Clamp((time - clip.At) / clip.Duration * 100, 0, 100),
                                Speed = SpeedAt(time)
                            }).ToList() };
                        // The selected clip spans the whole curve, so it takes the curve
                        // unchanged.
                        if (clip.Id == selected.Id) local = curve;
                        var generated = await PrepareAsync(clip, local, folder, progress, token);
                        if (Math.Abs(generated.Duration - duration) > .2 + 2 / clip.Info.Fps)
                            throw new IOException("同步片段的变速结果不一致，请先将跨越变速区域的片段分段后重试。");
                        // The render already holds the reversal and trim, so the clip plays the
                        // new file from 0, unreversed.
                        updated = clip with { Source = generated.Path, Info = generated,
                            Start = 0, End = Math.Min(duration, generated.Duration), Reversed = false };
                    }
                    else updated = clip with { End = clip.Start + duration };

                    // Fades and animation timings scale with the length change; fades stay at most
                    // half the new length.
                    var scale = duration / clip.Duration;
                    track.Clips[i] = updated with {
                        At = at, FadeIn = Math.Min(duration / 2, clip.FadeIn * scale),
                        FadeOut = Math.Min(duration / 2, clip.FadeOut * scale),
                        Animation = clip.Animation == null ? null : clip.Animation with {
                            FadeIn = clip.Animation.FadeIn * scale,
                            FadeOut = clip.Animation.FadeOut * scale,
                            CurveDuration = clip.Animation.CurveDuration * scale,
                            Offset = clip.Animation.Offset * scale
                        }
                    };
                }
                else track.Clips[i] = clip with { At = at };
            }

        foreach (var cue in cut.Captions.Cues)
        {
            // Cues without a clip hold timeline times, map directly and stay at least 0.034 s
            // long.
            if (cue.ClipId == Guid.Empty)
            {
                cue.Start = Convert(cue.Start);
                cue.End = Math.Max(cue.Start + .034, Convert(cue.End));
                cue.Words = cue.Words.Select(w => w with { Start = Convert(w.Start), End = Convert(w.End) }).ToList();
                continue;
            }
            var old = originalClips[cue.ClipId];
            var updated = cut.Clips.Single(c => c.Id == old.Id);
            // Cues on clips that were not re-rendered keep their clip-relative times.
            if (updated.Source == old.Source) continue;
            // A reversed clip plays source time t at At + End − t, so the cue's source end marks
            // its timeline start.
            var oldStart = old.At + (old.Reversed ? old.End - cue.End : cue.Start - old.Start);
            var oldEnd = old.At + (old.Reversed ? old.End - cue.Start : cue.End - old.Start);
            // New times are relative to the rendered clip, whose Start is 0, and clamped to its
            // length.
            cue.Start = Math.Clamp(Convert(oldStart) - updated.At, 0, updated.Duration);
            cue.End = Math.Clamp(Convert(oldEnd) - updated.At, cue.Start, updated.Duration);
            // Word order no longer follows the source once reversed, so words are dropped and
            // timing marked estimated.
            if (old.Reversed)
            {
                cue.Words.Clear();
                cue.TimingSource = "estimated";
            }
            else
                cue.Words = cue.Words.Select(w => w with
                {
                    Start = Math.Clamp(Convert(old.At + w.Start - old.Start) - updated.At, 0, updated.Duration),
                    End = Math.Clamp(Convert(old.At + w.End - old.Start) - updated.At, 0, updated.Duration)
                }).ToList();
            // Cues squeezed under 0.034 s are widened within the rendered file's length.
            if (cue.End - cue.Start < .034)
            {
                if (updated.Info.Duration < .034) throw new IOException("变速后字幕所在片段过短，请降低速度后重试。");
                cue.Start = Math.Min(cue.Start, updated.Info.Duration - .034);
                cue.End = Math.Max(cue.End, cue.Start + .034);
                cue.Words.Clear();
                cue.TimingSource = "estimated";
            }
        }

        cut.DubbingTask = "";
        CaptionBindings.Resolve(cut);
        cut.Validate(false);
        // The cursor is mapped like any timeline time; export options and waveforms carry over.
        var result = StudioStorage.Document(cut, document.AspectRatio, Convert(document.Cursor),
            document.Library);
        result.ExportOptions = document.ExportOptions;
        result.Waveforms = document.Waveforms;
        return result;
    }
}
