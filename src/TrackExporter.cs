/*
 * Renders a job's track segments into one H.264 MP4. It probes and hashes the sources, then splits
 * reversed segments into short pieces and encodes each piece with ffmpeg into a staging folder. It
 * then concatenates the pieces, decodes the result end to end, checks it against the plan and
 * moves it to the output path. Progress is reported through the callback as a fraction from 0 to
 * 1, and the staging folder is deleted in the finally block on every exit path. Preview mode skips
 * hashing, the two-change rule and the saved report.
 */
using System.Globalization;
using System.IO;

namespace VideoWorkbench;

internal static class TrackExporter
{
    /// <summary>
    /// Invariant culture keeps a '.' decimal separator in ffmpeg arguments on any locale; up to
    /// eight decimals with no trailing zeros, so 2.5 gives "2.5" and 3.0 gives "3".
    /// </summary>
    private static string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    internal static async Task<TranscodeReport> ExportAsync(
        TranscodeJob job,
        Action<string, double> progress,
        CancellationToken token,
        IReadOnlyList<ClipRange>? sourceClips = null,
        bool preview = false)
    {
        TrackEditing.Validate(job);
        var segments = job.Segments;
        var plan = job.Plan ?? throw new IOException("请先设置导出参数。");
        var transcoder = new Transcoder();
        // One entry per source path, compared case-insensitively, keeping the first segment's info
        // for that path.
        var sources = segments.Select(s => s.Info).DistinctBy(s => s.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        if (File.Exists(job.Output)) throw new IOException("成品已存在，请恢复原任务或新建批次，避免覆盖。");
        var dir = Path.GetDirectoryName(job.Output)!;
        Directory.CreateDirectory(dir);
        // A fresh Guid names the staging folder inside the output directory, so parallel exports
        // into one directory get separate folders.
        var staging = Path.Combine(dir, $".轨道导出_{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        var temp = Path.Combine(staging, "成品.mp4");
        var sourceMd5 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Every piece gets this many audio outputs; segments with fewer tracks are filled with
        // silence below.
        var audio = segments.Max(s => s.Info.AudioTracks);
        var expected = TrackEditing.RenderDuration(segments, plan.Fps);
        try
        {
            progress("检查轨道素材", 0.01);
            foreach (var source in sources)
            {
                var current = await transcoder.ProbeAsync(source.Path, token);
                // The fresh probe must equal the info captured at import, or the export stops
                // before any encoding.
                if (current != source) throw new IOException($"轨道素材自导入后发生变化：{Path.GetFileName(source.Path)}");
                sourceMd5[source.Path] = preview ? "" : await Transcoder.Md5Async(source.Path, token);
            }
            var files = new List<string>();
            var pieces = new List<(TrackSegment Segment, int Frames)>();
            foreach (var segment in segments)
            {
                // At least one frame per segment; 1.23 s at 25 fps gives 30.75, which rounds to
                // 31.
                var frames = Math.Max(1, (int)Math.Round(segment.Duration * plan.Fps));
                if (!segment.Reversed)
                {
                    pieces.Add((segment, frames));
                    continue;
                }
                // Reversed segments are cut into pieces of about two seconds of frames, taken from
                // the segment's end backwards. At 25 fps the chunk is 50, so 120 frames become 50,
                // 50 and 20. With End 14.8 and Duration 4.8, the first piece spans 12.8–14.8. Each
                // piece is reversed on its own, so the pieces play back in reverse order.
                var chunk = Math.Max(1, (int)Math.Round(2 * plan.Fps));
                for (var done = 0; done < frames;)
                {
                    var count = Math.Min(chunk, frames - done);
                    pieces.Add((segment with
                    {
                        Start = segment.End - segment.Duration * (done + count) / frames,
                        End = segment.End - segment.Duration * done / frames
                    }, count));
                    done += count;
                }
            }
            // The log sits next to the output and is overwritten on each run.
            await using (var log = new StreamWriter(job.Output + ".log", false))
            {
                for (var i = 0; i < pieces.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var piece = pieces[i].Segment;
                    var frames = pieces[i].Frames;
                    var duration = frames / plan.Fps;
                    var file = Path.Combine(staging, $"segment-{i:D3}.nut");
                    files.Add(file);
                    var filters = new List<string>();
                    var video = (piece.Info.Interlaced ? "bwdif=mode=send_frame:parity=auto:deint=interlaced," : "") +
                                Transcoder.FrameFilter(piece.Info, plan, piece.Frame) +
                                (piece.Reversed ? ",reverse" : "");
                    // tpad clones the last frame for up to one second, so trim can always reach
                    // exactly the planned frame count. That keeps each piece's length equal to the
                    // duration written into the concat list.
                    filters.Add($"[0:V:0]{video},fps={plan.Rate},tpad=stop_mode=clone:stop_duration=1,trim=end_frame={frames},setpts=PTS-STARTPTS[v]");
                    for (var track = 0; track < audio; track++)
                    {
                        // Real tracks are converted to 48 kHz stereo s16 and padded with silence;
                        // missing tracks become a silent source.
                        var input = track < piece.Info.AudioTracks
                            ? $"[0:a:{track}]aresample=48000,aformat=sample_fmts=s16:channel_layouts=stereo,apad"
                            : "anullsrc=r=48000:cl=stereo";
                        // Reversed audio is trimmed before areverse and padded only afterwards.
                        // The padding then lands at the end of the reversed clip instead of
                        // becoming leading silence.
                        filters.Add(input +
                                    ",atrim=duration=" + Number(piece.Reversed ? Math.Min(piece.Duration, duration) : duration) +
                                    ",asetpts=PTS-STARTPTS" +
                                    (piece.Reversed ? ",areverse,apad,atrim=duration=" + Number(duration) : "") +
                                    (piece.Muted ? ",volume=0" : "") +
                                    $"[a{track}]");
                    }
                    // With -ss placed before -i, ffmpeg seeks the input and -t limits how much of
                    // it is read.
                    var args = new List<string>
                    {
                        "-hide_banner", "-nostdin", "-y",
                        "-filter_complex_threads", "2",
                        "-threads", "2",
                        "-ss", Number(piece.Start),
                        "-t", Number(piece.Duration),
                        "-i", piece.Source,
                        "-filter_complex", string.Join(';', filters),
                        "-map", "[v]"
                    };
                    for (var track = 0; track < audio; track++) args.AddRange(["-map", $"[a{track}]"]);
                    // Intermediates use constant-bitrate x264 with no B-frames and PCM audio; AAC
                    // is encoded only once, in the concat step.
                    args.AddRange([
                        "-c:v", "libx264", "-preset", "fast", "-bf", "0",
                        "-b:v", $"{plan.BitrateMbps}M", "-minrate", $"{plan.BitrateMbps}M", "-maxrate", $"{plan.BitrateMbps}M",
                        "-bufsize", $"{plan.BitrateMbps * 2}M",
                        "-x264-params", "nal-hrd=cbr:force-cfr=1",
                        "-r", plan.Rate, "-fps_mode", "cfr", "-pix_fmt", "yuv420p",
                        "-c:a", "pcm_s16le", "-threads", "4",
                        "-map_metadata", "-1", "-map_chapters", "-1",
                        "-progress", "pipe:1", "-nostats", file]);
                    // The C# for-loop variable is shared across iterations, so the callback
                    // captures this per-iteration copy instead.
                    var index = i;
                    var messages = new List<string>();
                    await log.WriteLineAsync($"编码块 {i + 1}/{pieces.Count}：{piece.Source} · {Number(piece.Start)}—{Number(piece.End)} · 静音={piece.Muted} · 倒放={piece.Reversed}");
                    try
                    {
                        await ProcessRunner.RunAsync(transcoder.Ffmpeg, args, dir, token, line =>
                        {
                            lock (messages)
                            {
                                // The list is capped at 2000 lines to bound memory, and the lock
                                // guards it while the callback adds lines.
                                if (messages.Count < 2000) messages.Add(line);
                            }
                            // "out_time_us=" is 12 characters long. Overall progress is 0.05 + 0.7
                            // × (index + fraction) / count, so piece 2 of 4 at half done gives
                            // 0.3125.
                            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line[12..], out var micros))
                                progress($"编码轨道片段 {index + 1}/{pieces.Count}",
                                    0.05 + 0.7 * (index + Math.Clamp(micros / 1e6 / duration, 0, 1)) / pieces.Count);
                        }, null);
                    }
                    finally
                    {
                        // Collected ffmpeg output reaches the log even when the encode throws.
                        foreach (var message in messages) await log.WriteLineAsync(message);
                    }
                }
            }
            progress("拼接主轨道", 0.78);
            var listPath = Path.Combine(staging, "片段列表.txt");
            // Durations come from frame counts, not source times, so the concatenated timeline
            // matches the planned frames.
            await File.WriteAllLinesAsync(listPath, files.SelectMany((p, i) => new[]
            {
                "file '" + Path.GetFileName(p) + "'",
                "duration " + Number(pieces[i].Frames / plan.Fps)
            }), token);
            // The numerator of the rate becomes the MP4 timescale: "30000/1001" gives 30000 and
            // "25" gives 25.
            var timescale = plan.Rate.Split('/')[0];
            await ProcessRunner.RunAsync(transcoder.Ffmpeg, [
                "-hide_banner", "-nostdin", "-v", "error", "-y",
                "-f", "concat", "-safe", "1", "-i", listPath,
                "-map", "0:v:0", "-map", "0:a?",
                "-c:v", "copy", "-video_track_timescale", timescale,
                "-c:a", "aac", "-b:a", "192k", "-ar", "48000",
                "-map_metadata", "-1", "-map_chapters", "-1",
                "-movflags", "+faststart", temp], staging, token, null, null);
            progress("完整解码检查", 0.85);
            // -xerror makes ffmpeg stop on the first decode error while it decodes every frame of
            // the result to a null sink.
            await ProcessRunner.RunAsync(transcoder.Ffmpeg, [
                "-hide_banner", "-nostdin", "-v", "error", "-xerror",
                "-i", temp, "-map", "0:v:0", "-map", "0:a?",
                "-f", "null", "-"], null, token, null, null);
            var info = await transcoder.ProbeAsync(temp, token);
            var first = job.Info;
            // Duration tolerance is the larger of 0.3 s and 2 ms per segment plus two frames; 10
            // segments at 25 fps give 0.1, so 0.3 s applies.
            if (info.Codec != "h264" || info.Width != plan.Width || info.Height != plan.Height ||
                Math.Abs(info.Fps - plan.Fps) > 0.002 || info.AudioTracks != audio ||
                Math.Abs(info.Duration - expected) > Math.Max(0.3, segments.Count * 0.002 + 2 / plan.Fps))
                throw new IOException($"轨道成品未通过校验：尺寸 {info.Width}×{info.Height}，帧率 {info.Fps:0.######}/{plan.Fps:0.######}，音轨 {info.AudioTracks}/{audio}，时长 {info.Duration:0.######}/{expected:0.######} 秒。");
            // Counts how far the output differs from the first segment in size, frame rate (more
            // than 0.005) and bitrate. Bitrate is ignored when the first segment's bitrate is only
            // an estimate.
            var changes = (info.Width == first.Width && info.Height == first.Height ? 0 : 1) +
                          (Math.Abs(info.Fps - first.Fps) > 0.005 ? 1 : 0) +
                          (first.EstimatedBitrate || !TranscodePlan.BitrateDifferent(first.Bitrate, info.Bitrate) ? 0 : 1);
            if (!preview && changes < 2) throw new IOException("成品相对主轨道首段未达到至少两项参数变化，请使用自动参数。");
            // Size and write time are checked again, because sources could change during the long
            // encode.
            foreach (var source in sources)
            {
                var now = new FileInfo(source.Path);
                if (now.Length != source.Bytes || now.LastWriteTimeUtc.Ticks != source.ModifiedTicks)
                    throw new IOException("导出期间轨道原片发生变化，请重新导入。");
            }
            progress("计算成品 MD5", 0.95);
            var outputMd5 = preview ? "" : await Transcoder.Md5Async(temp, token);
            // An output whose hash matches any source hash is rejected.
            if (!preview && sourceMd5.Values.Contains(outputMd5))
                throw new IOException("成品与某个原素材相同，未完成有效导出。");
            var report = new TranscodeReport(first, info with { Path = job.Output }, plan, sourceMd5[first.Path], outputMd5,
                changes, "按片段顺序拼接，应用画面调整与倒放；不同画幅等比补边；缺失音轨补静音。参数变化相对首段核对，MD5 不代表平台审核结果。")
            {
                // The report carries either the segments or the source clips, never both.
                Segments = sourceClips is null ? segments.ToList() : null,
                Clips = sourceClips?.ToList(),
                SourceFiles = sourceMd5
            };
            if (!preview)
                await JsonStore.SaveAsync(job.Output + ".校验.json", report, token);
            // This is the last cancellation point; once the move runs, the output exists.
            token.ThrowIfCancellationRequested();
            File.Move(temp, job.Output, false);
            progress("已完成", 1);
            return report;
        }
        finally
        {
            // On success the temp file has already been moved out. On failure any partial pieces
            // are removed, while the log and the saved report stay beside the output.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
}
