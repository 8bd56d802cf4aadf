/*
 * Renders a composition by cutting its timeline into frame-aligned slices at every clip boundary
 * inside the requested window. For each slice it builds an ffmpeg filter graph that stacks the
 * visible layers over a black canvas and mixes the audible clips into one stereo stream, then
 * encodes that slice to a constant-bitrate intermediate file. The intermediates are concatenated
 * into one MP4, probed against the plan, and only then moved to the output path. Sources are
 * checked for changes before and after rendering, and every temporary file lives in a per-run
 * directory that the outer finally deletes.
 */
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;

namespace VideoWorkbench;

/// <summary>把任意数量、层级和声道的资产编排为一条固定帧率、单音轨的可审计 MP4。</summary>
internal static class CompositionRenderer
{
    /// <summary>
    /// Half a microsecond of slack, in seconds; FramePosition multiplies it by fps to get slack in
    /// frames.
    /// </summary>
    internal const double FrameGridSecondsTolerance = .0000005;

    /// <summary>
    /// Uses invariant culture so ffmpeg always receives '.' as the decimal separator, and drops
    /// trailing zeros, e.g. 2.0 gives "2" and 1.0/3 gives "0.33333333".
    /// </summary>
    private static string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    /// <summary>
    /// Turns seconds into a fractional frame index and snaps it to the nearest whole frame when the
    /// gap is only rounding noise; e.g. 0.1 s at 30 fps gives 3.0000000000000004, which is within
    /// the reserve, so 3 is returned and CeilingFrame yields 3 instead of 4.
    /// </summary>
    private static double FramePosition(double seconds, double fps)
    {
        if (!double.IsFinite(seconds) || seconds < 0 || !double.IsFinite(fps) || fps <= 0) throw new IOException("帧网格时间和帧率必须为有效非负时间与正帧率。");
        double risk = seconds * fps;
        // The bound keeps the checked int casts in CeilingFrame and FloorFrame representable.
        if (!double.IsFinite(risk) || risk > int.MaxValue - 1) throw new IOException("合成帧数超出支持范围。");
        // The reserve is the fixed tolerance in frames plus eight float steps at this magnitude,
        // so large frame indices get proportionally wider slack.
        double near = Math.Round(risk), reserve = FrameGridSecondsTolerance * fps + 8 * Math.Abs(Math.BitIncrement(risk) - risk);
        return Math.Abs(risk - near) <= reserve ? near : risk;
    }
    /// <summary>
    /// Ceiling is used for clip boundaries and frame counts, Floor for the window start, so a
    /// partly covered frame is still rendered.
    /// </summary>
    internal static int CeilingFrame(double seconds, double fps) => checked((int)Math.Ceiling(FramePosition(seconds, fps)));
    internal static int FloorFrame(double seconds, double fps) => checked((int)Math.Floor(FramePosition(seconds, fps)));

    /// <summary>
    /// The core returns null only for still renders, so a null here means no report was produced.
    /// </summary>
    internal static async Task<TranscodeReport> RenderAsync(CompositionProject project, TranscodePlan plan, string outputPath, Action<string, double> progress, CancellationToken token, bool preview = false, double from = 0, double? duration = null) =>
        await RenderCoreAsync(project, plan, outputPath, progress, token, preview, from, duration) ?? throw new IOException("成品报告未生成。");

    /// <summary>只把当前时刻的同一套完整叠放图送进 ffmpeg，抽取一张 PNG 画面。</summary>
    internal static Task RenderStillAsync(CompositionProject project, TranscodePlan plan, string outputPath, double at, CancellationToken token) =>
        RenderCoreAsync(project, plan, outputPath, static (_, _) => { }, token, true, at, 1.0 / plan.Fps, true);

    /// <summary>
    /// Shared by full, preview and still renders: it validates the project, snaps the window to
    /// frames, collects cut points, renders slices, and then either writes one PNG or concatenates,
    /// verifies and publishes the MP4.
    /// </summary>
    private static async Task<TranscodeReport?> RenderCoreAsync(CompositionProject project, TranscodePlan plan, string outputPath,
        Action<string, double> progress, CancellationToken token, bool preview, double from, double? duration, bool still = false)
    {
        project.Validate(false);
        Transcoder transcoder = new();
        // Deduplicates case-insensitively by path, so a file used by several clips is checked and
        // hashed once.
        VideoInfo[] assets = project.Clips.Select(static c => c.Info).DistinctBy(static i => i.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        double total = duration ?? project.Duration;
        if (!double.IsFinite(total) || total <= 0) throw new IOException("合成时长必须大于零。");
        // At least one frame is always rendered; e.g. 10.01 s at 25 fps gives ceiling(250.25) =
        // 251 frames, so targetDuration is 10.04 s.
        int visible = Math.Max(1, CeilingFrame(total, plan.Fps));
        double targetDuration = visible / plan.Fps;
        // The checked addition raises OverflowException rather than wrapping when the window
        // reaches past int range.
        int firstFrame = FloorFrame(from, plan.Fps), lastFrame = checked(firstFrame + visible);
        // Refuses an existing output before any work, and the final File.Move also refuses to
        // overwrite.
        if (File.Exists(outputPath)) throw new IOException("成品已存在，请恢复原任务或选择新文件，避免覆盖。");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        if (assets.Any(i => string.Equals(i.Path, Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))) throw new IOException("成品不能覆盖原素材。");
        // Each run gets its own temp directory named with a fresh GUID, so concurrent renders
        // never share intermediates.
        string own = Path.Combine(Path.GetTempPath(), "mbv4-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(own);
        // The sorted set both orders and deduplicates cut frames; consecutive entries bound one
        // slice.
        SortedSet<int> frames = [firstFrame, lastFrame];
        foreach (CompositionClip clip in project.Clips)
        {
            foreach (double expected in (double[])[clip.At, clip.TimelineEnd])
            {
                int boundary = CeilingFrame(expected, plan.Fps);
                // Only boundaries strictly inside the window are added, because the window ends
                // are already present.
                if (boundary > firstFrame && boundary < lastFrame) frames.Add(boundary);
            }
            // Reversed video clips get extra cuts every round(2 × fps) frames (60 at 30 fps), so
            // each span fed to ffmpeg's reverse filter, which buffers its whole input, stays about
            // two seconds long.
            if (clip.Reversed && clip.Info.Kind != MediaKind.Image)
                for (long keyframe = Math.Max(firstFrame, CeilingFrame(clip.At, plan.Fps)) + Math.Max(1, (int)Math.Round(2.0 * plan.Fps)); keyframe < Math.Min(lastFrame, CeilingFrame(clip.TimelineEnd, plan.Fps)); keyframe += Math.Max(1, (int)Math.Round(2.0 * plan.Fps))) frames.Add((int)keyframe);
        }
        // N cut frames give N − 1 slices.
        int[] framesAt = frames.ToArray();
        Dictionary<string, string> digests = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (VideoInfo asset in assets)
            {
                token.ThrowIfCancellationRequested();
                FileInfo hot = new(asset.Path);
                // Preview compares only size and write time; a full render re-probes the file and
                // compares the result with the imported info.
                bool changed = preview ? !(hot.Exists && hot.Length == asset.Bytes && hot.LastWriteTimeUtc.Ticks == asset.ModifiedTicks) : await transcoder.ProbeAsync(asset.Path, token) != asset;
                if (changed) throw new IOException("素材自导入后发生变化：" + Path.GetFileName(asset.Path));
                // Hashes are recorded only for full renders; preview stores empty strings.
                digests[asset.Path] = preview ? "" : await Transcoder.Md5Async(asset.Path, token);
            }
            List<string> parts = [];
            // The per-slice log sits next to the output and exists only for full renders.
            StreamWriter? log = preview ? null : new(outputPath + ".log");
            try
            {
                for (int i = 0; i + 1 < framesAt.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    int frameCount = framesAt[i + 1] - framesAt[i];
                    // Clips are chosen at the middle of the slice's first frame (2.02 s for a
                    // slice at 2.0 s at 25 fps), so a clip that ends exactly at the cut is not
                    // picked up.
                    double at = framesAt[i] / plan.Fps, sliceDuration = frameCount / plan.Fps, sample = at + .5 / plan.Fps;
                    // Tracks are reversed and layers are overlaid in this order, so the first
                    // track in the project ends up on top; each entry's index is also its ffmpeg
                    // input number.
                    var visuals = project.Tracks.AsEnumerable().Reverse().SelectMany(t => t.Clips.Where(c => c.At <= sample && c.TimelineEnd > sample).Select(c => (Track: t, Clip: c))).ToArray();
                    List<string> arguments =
                    [
                        "-hide_banner", "-nostdin", "-v", "error", "-y", "-filter_complex_threads", "2"
                    ];
                    for (int j = 0; j < visuals.Length; j++)
                    {
                        CompositionClip item = visuals[j].Clip;
                        string path = preview ? PreviewMedia.Resolve(item.Info) : item.Source;
                        if (item.Info.Kind == MediaKind.Image)
                            arguments.AddRange(["-loop", "1", "-framerate", plan.Rate, "-t", Number(sliceDuration), "-i", path]);
                        else
                        {
                            // Offset into the clip's timeline; it is zero when the slice starts at
                            // the clip's start.
                            double localEnd = Math.Max(0, at - item.At);
                            // Forward clips read from Start plus the offset, capped at End;
                            // reversed clips read the window that ends at End minus the offset,
                            // e.g. Start 0, End 10, offset 3, slice 2 reads 5–7 before it is
                            // reversed.
                            double sourceStart = item.Reversed ? Math.Max(item.Start, item.End - localEnd - sliceDuration) : Math.Min(item.End, item.Start + localEnd);
                            arguments.AddRange(["-threads", "1", "-ss", Number(sourceStart), "-t", Number(Math.Min(sliceDuration, item.End - sourceStart)), "-i", path]);
                        }
                    }
                    // Every visible layer turns base{n} into base{n+1}, so after the loop
                    // base{baseIndex} is the top of the stack.
                    List<string> pieces = [$"color=c=black:s={plan.Width}x{plan.Height}:r={plan.Rate}:d={Number(sliceDuration)},format=rgba[base0]"];
                    int baseIndex = 0;
                    List<string> audible = [], original = [];
                    for (int input = 0; input < visuals.Length; input++)
                    {
                        (CompositionTrack track, CompositionClip clip) = visuals[input];
                        // Audio-only clips, hidden tracks and fully transparent clips add no
                        // layer, but their sound is still handled below.
                        if (clip.Info.Kind != MediaKind.Audio && track.Visible && clip.Opacity > 0)
                        {
                            FrameAdjustment source = clip.Frame ?? new FrameAdjustment();
                            // Fits the clip to the output height or width, whichever limits first,
                            // then applies the frame scale; e.g. a 4:3 clip at scale 1 in
                            // 1920×1080 gets fit = 1440 and height = 1080.
                            double aspect = source.Aspect(clip.Info.DisplayAspect), fit = Math.Min(plan.Width, plan.Height * aspect) * source.Scale, height = fit / aspect;
                            // Dimensions are rounded to even values of at least 2, as the final
                            // yuv420p format requires.
                            int width = Math.Max(2, (int)Math.Round(fit / 2) * 2), videoHeight = Math.Max(2, (int)Math.Round(height / 2) * 2);
                            string reverse = clip.Reversed && clip.Info.Kind != MediaKind.Image ? ",reverse" : "";
                            // 隔行素材先去隔行；预览改用代理文件时跳过。
                            string deinterlace = clip.Info.Interlaced && (!preview || PreviewMedia.Resolve(clip.Info) == clip.Source) ? "bwdif=mode=send_frame:parity=auto:deint=interlaced," : "";
                            string local = WorkflowProduction.MotionFilter(clip, Math.Max(0, at - clip.At), width, videoHeight);
                            double clipClock = Math.Max(0, at - clip.At);
                            VisualAnimation? animation = clip.Animation;
                            string animationScale = animation is not null && (animation.StartScale != 1 || animation.EndScale != 1) ? animation.ZoomFilter(clipClock, clip.Duration, width, videoHeight, plan.Fps) : "";
                            // tpad clones the last frame for one second so a source that ends
                            // early still fills frameCount frames; trim and setpts then make each
                            // layer start at zero with exactly the slice's length.
                            pieces.Add($"[{input}:V:0]{deinterlace}scale=trunc(iw*sar/2)*2:ih,setsar=1,{source.FilterBeforeFit()}scale={width}:{videoHeight},fps={plan.Rate}{reverse},tpad=stop_mode=clone:stop_duration=1,trim=end_frame={frameCount},setpts=PTS-STARTPTS{clip.Color?.Filter()}{animationScale},format=rgba,colorchannelmixer=aa={Number(clip.Opacity)}{local}{animation?.FadeFilter(clipClock, clip.Duration)}[layer{input}]");
                            // X and Y are in half-frame units from the centre: X = 1 moves the
                            // layer right by half the output width.
                            double centeredX = (plan.Width - width) / 2.0 + clip.X * plan.Width / 2, centeredY = (plan.Height - videoHeight) / 2.0 + clip.Y * plan.Height / 2;
                            // A slide starts 15% of the width to the right and settles over 0.4 s
                            // of clip time; t is slice-local, so the clip offset is added, e.g.
                            // 0.2 s into the clip the offset is 0.075 × width.
                            string xExpression = clip.Motion == "slide" ? $"{Number(centeredX)}+{Number(plan.Width * .15)}*max(0,1-(t+{Number(Math.Max(0, at - clip.At))})/0.4)" : Number(centeredX);
                            string centeredYText = Number(centeredY);
                            // 滑动和动画位移都在滤镜表达式里按时间连续计算。
                            if (animation is not null)
                            {
                                string position = animation.PositionExpression(clipClock, clip.Duration, "t");
                                // The animated offset is interpolated between the start and end
                                // positions in the same half-frame units.
                                xExpression += $"+{Number(plan.Width / 2.0)}*({Number(animation.StartX)}+{Number(animation.EndX - animation.StartX)}*({position}))";
                                centeredYText += $"+{Number(plan.Height / 2.0)}*({Number(animation.StartY)}+{Number(animation.EndY - animation.StartY)}*({position}))";
                            }
                            // eof_action=pass keeps the existing stack showing if a layer runs out
                            // early.
                            pieces.Add($"[base{baseIndex}][layer{input}]overlay=x='{xExpression}':y='{centeredYText}':eof_action=pass:shortest=0:format=auto[base{baseIndex + 1}]");
                            baseIndex++;
                        }
                        // Stills carry no audio; a clip is mixed only if it has audio, neither it
                        // nor its track is muted, and the combined volume is positive.
                        if (!still && clip.Info.AudioTracks > 0 && !clip.Muted && !track.Muted && clip.Volume * track.Volume > 0)
                        {
                            // The fades use the clip's own clock, volume = min(1, clipTime/FadeIn)
                            // × min(1, remaining/FadeOut), evaluated on every audio frame.
                            string reverse = clip.Reversed ? ",areverse" : "", fade = clip.FadeIn <= 0 && clip.FadeOut <= 0 ? "" : $",volume='min(1,{(clip.FadeIn > 0 ? $"(t+{Number(Math.Max(0, at - clip.At))})/{Number(clip.FadeIn)}" : "1")})*min(1,{(clip.FadeOut > 0 ? $"max(0,({Number(clip.Duration)}-t-{Number(Math.Max(0, at - clip.At))})/{Number(clip.FadeOut)})" : "1")})':eval=frame";
                            // Each stream is normalised to 48 kHz float stereo, then padded with
                            // silence and trimmed, so every stream lasts exactly the slice
                            // duration.
                            pieces.Add($"[{input}:a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,atrim=duration={Number(sliceDuration)},asetpts=PTS-STARTPTS{reverse},volume={Number(clip.Volume * track.Volume)}{fade},apad,atrim=duration={Number(sliceDuration)}[sound{input}]");
                            // Clips on the ducking configuration's original track are collected
                            // apart so they can be lowered under the voice.
                            if (project.VoiceDucking?.OriginalTrack == track.Id) original.Add($"[sound{input}]"); else audible.Add($"[sound{input}]");
                        }
                    }
                    if (!still && original.Count > 0)
                    {
                        // Index of the first active clip on the control track, or −1 when none
                        // plays in this slice.
                        int ducking = Array.FindIndex(visuals, item => item.Track.Id == project.VoiceDucking.ControlTrack);
                        pieces.Add(string.Concat(original) + $"amix=inputs={original.Count}:normalize=0:duration=longest:dropout_transition=0[originals]");
                        // 有语音活动表时按表压低原声，否则用控制轨做侧链压缩。
                        IReadOnlyList<CompositionSpeechActivity>? ducked = project.VoiceDucking.Activities;
                        if (ducked is not null)
                        {
                            pieces.Add("[originals]" + V5NarrationDucking.Filter(ducked, at, sliceDuration) + "[originalducked]");
                            audible.Add("[originalducked]");
                        }
                        else if (ducking >= 0)
                        {
                            // The control track's audio is padded and trimmed to the slice length
                            // so the sidechain compressor gets a key signal for the whole slice.
                            pieces.Add($"[{ducking}:a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,apad,atrim=duration={Number(sliceDuration)},asetpts=PTS-STARTPTS[duckcontrol]");
                            pieces.Add("[originals][duckcontrol]sidechaincompress=threshold=0.012:ratio=8:attack=8:release=180:makeup=1:link=average:detection=rms[originalducked]");
                            audible.Add("[originalducked]");
                        }
                        else audible.Add("[originals]");
                    }
                    // Captions are produced per slice, and the slice index keeps the part file
                    // names unique and in order.
                    string ass = await CaptionRenderer.WriteAssAsync(project, own, i, at, sliceDuration, plan.Width, plan.Height, token), part = Path.Combine(own, $"part-{i:D5}.nut");
                    // The final trim guards against layers that overshoot frameCount.
                    pieces.Add($"[base{baseIndex}]trim=end_frame={frameCount}" + (ass is null ? "" : $",ass=filename='{ass}'") + ",format=yuv420p[outv]");
                    // With nothing audible a silent track is generated, so every part has an audio
                    // stream for the concat step; mixing is unnormalised and then limited to 0.95.
                    if (!still) pieces.Add(audible.Count == 0 ? $"anullsrc=r=48000:cl=stereo:d={Number(sliceDuration)}[outa]" : string.Concat(audible) + $"amix=inputs={audible.Count}:normalize=0:duration=longest:dropout_transition=0,alimiter=limit=0.95:level=0:latency=1,atrim=duration={Number(sliceDuration)}[outa]");
                    string graph = Path.Combine(own, $"graph-{i:D5}.txt");
                    // The graph is written to a file, and the leading slash in "-/filter_complex"
                    // makes ffmpeg read the option's value from that file.
                    await File.WriteAllTextAsync(graph, string.Join(';', pieces), token);
                    // A still window is one frame long, so its first slice is its only one.
                    if (still)
                    {
                        string frame = Path.Combine(own, "frame.png");
                        arguments.AddRange(["-/filter_complex", graph, "-map", "[outv]", "-frames:v", "1", "-c:v", "png", "-threads", "1", "-update", "1", frame]);
                        await ProcessRunner.RunAsync(transcoder.Ffmpeg, arguments, own, token);
                        if (!File.Exists(frame) || new FileInfo(frame).Length == 0) throw new IOException("预览画面尚未生成。");
                        // 交付画面前确认素材在预览期间未被改动。
                        foreach (VideoInfo imported in assets)
                        {
                            FileInfo current = new(imported.Path);
                            if (current.Length != imported.Bytes || current.LastWriteTimeUtc.Ticks != imported.ModifiedTicks) throw new IOException("预览时素材发生变化，请重新导入。");
                        }
                        token.ThrowIfCancellationRequested();
                        // Publishes the PNG only after the source check; the move does not
                        // overwrite.
                        File.Move(frame, outputPath, false);
                        return null;
                    }
                    parts.Add(part);
                    // Intermediates are constant-bitrate H.264 with no B-frames and PCM audio, so
                    // the concat step copies video and encodes AAC only once.
                    arguments.AddRange(["-/filter_complex", graph, "-map", "[outv]", "-map", "[outa]", "-frames:v", frameCount.ToString(CultureInfo.InvariantCulture), "-t", Number(sliceDuration), "-c:v", "libx264", "-preset", preview ? "ultrafast" : "fast", "-bf", "0", "-b:v", $"{plan.BitrateMbps}M", "-minrate", $"{plan.BitrateMbps}M", "-maxrate", $"{plan.BitrateMbps}M", "-bufsize", $"{plan.BitrateMbps * 2}M", "-x264-params", "nal-hrd=cbr:force-cfr=1", "-r", plan.Rate, "-fps_mode", "cfr", "-pix_fmt", "yuv420p", "-c:a", "pcm_s16le", "-threads", "4", "-map_metadata", "-1", "-map_chapters", "-1", part]);
                    // Slice progress runs from 0.05 up to 0.80.
                    progress($"合成多轨区间 {i + 1}/{framesAt.Length - 1}", .05 + .75 * i / (framesAt.Length - 1));
                    if (log is not null) await log.WriteLineAsync($"{Number(at)}—{Number(at + sliceDuration)}秒 · {visuals.Length}个同步片段");
                    // The failure is logged and then rethrown with its original stack trace.
                    try { await ProcessRunner.RunAsync(transcoder.Ffmpeg, arguments, own, token); }
                    catch (Exception failure) { if (log is not null) await log.WriteLineAsync(failure.Message); ExceptionDispatchInfo.Capture(failure).Throw(); }
                }
                string list = Path.Combine(own, "parts.txt");
                // Every part is listed with its exact frame-based duration, so concat timing does
                // not drift from the frame grid.
                await File.WriteAllLinesAsync(list, parts.SelectMany((path, i) => new[] { "file '" + Path.GetFileName(path) + "'", "duration " + Number((framesAt[i + 1] - framesAt[i]) / plan.Fps) }), token);
                string exportOutput = Path.Combine(own, "成品.mp4");
                progress("封装多轨成品", .82);
                // The video timescale is the numerator of the rate, e.g. 30000 for "30000/1001";
                // -t cuts the result to the whole-frame target duration.
                await ProcessRunner.RunAsync(transcoder.Ffmpeg, ["-v", "error", "-y", "-f", "concat", "-safe", "1", "-i", list, "-map", "0:v:0", "-map", "0:a:0", "-c:v", "copy", "-video_track_timescale", plan.Rate.Split('/')[0], "-c:a", "aac", "-b:a", "192k", "-ar", "48000", "-t", Number(targetDuration), "-map_metadata", "-1", "-map_chapters", "-1", "-movflags", "+faststart", exportOutput], own, token);
                VideoInfo exported = await transcoder.ProbeAsync(exportOutput, token);
                // Duration may differ from the target by at most 0.1 s plus two frames.
                if (exported.Width != plan.Width || exported.Height != plan.Height || exported.Codec != "h264" || exported.AudioTracks != 1 || Math.Abs(exported.Fps - plan.Fps) > .002 || Math.Abs(exported.Duration - targetDuration) > .1 + 2 / plan.Fps) throw new IOException("多轨成品尺寸、帧率、音轨或时长校验失败。");
                // Full renders decode the whole file with -xerror, so any decode error fails the
                // export.
                if (!preview) await ProcessRunner.RunAsync(transcoder.Ffmpeg, ["-v", "error", "-xerror", "-i", exportOutput, "-map", "0:v:0", "-map", "0:a:0", "-f", "null", "-"], own, token);
                foreach (VideoInfo imported in assets)
                {
                    FileInfo exported2 = new(imported.Path);
                    if (exported2.Length != imported.Bytes || exported2.LastWriteTimeUtc.Ticks != imported.ModifiedTicks) throw new IOException("导出期间源素材发生变化。");
                }
                // The reference is the first non-audio clip's info, or the first asset when every
                // clip is audio.
                VideoInfo reference = project.Clips.FirstOrDefault(static c => c.Info.Kind is not MediaKind.Audio)?.Info ?? assets[0];
                // Counts from 0 to 3 how many of size, frame rate and bitrate differ from the
                // reference.
                int changed = (exported.Width == reference.Width && exported.Height == reference.Height ? 0 : 1) + (Math.Abs(exported.Fps - reference.Fps) > .005 ? 1 : 0) + (TranscodePlan.BitrateDifferent(reference.Bitrate, exported.Bitrate) ? 1 : 0);
                string digest = preview ? "" : await Transcoder.Md5Async(exportOutput, token);
                // The report carries the final output path, though the file is still in the temp
                // directory at this point.
                var report = new TranscodeReport(reference, exported with { Path = outputPath }, plan, digests[reference.Path], digest, changed, "视频和图片按轨道层级叠放，音频按时间位置混合为一条立体声音轨；原素材保留。") { Composition = project.Clone(), SourceFiles = digests };
                if (!preview) await JsonStore.SaveAsync(outputPath + ".校验.json", report, token);
                token.ThrowIfCancellationRequested();
                // Moved only after every check, so a failed render never leaves a partial output
                // at outputPath.
                File.Move(exportOutput, outputPath, false);
                progress("已完成", 1);
                return report;
            }
            finally { if (log is not null) await log.DisposeAsync(); }
        }
        finally { if (Directory.Exists(own)) Directory.Delete(own, true); }
    }
}
