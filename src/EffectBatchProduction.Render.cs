using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static partial class EffectBatchProduction
{
    /// <summary>
    /// Renders one job, or the part of it from <paramref name="at"/> for <paramref name="seconds"/>
    /// of finished time, with one ffmpeg filter graph into a new file in <paramref name="folder"/>,
    /// and returns that file. Finished time t reads the source at Start + t × Speed. A cover is a
    /// single PNG frame of the same picture; a video is H.264 with exactly one AAC track, in the
    /// chosen container. The source and every dependency are checked before and after.
    /// </summary>
    private static async Task<string> RenderAsync(EffectBatchJob job, string folder, double at, double seconds, int previewSide,
        bool cover, Action<RenderProgress> progress, CancellationToken token)
    {
        EffectBatchStyle style = job.EffectiveStyle;
        EffectBatchOutput output = job.EffectiveOutput;
        ValidateTimeline(style, job.Seconds);
        if (!double.IsFinite(at) || !double.IsFinite(seconds) || at < 0 || seconds <= 0 || at >= job.Seconds)
            throw new ArgumentException("请选择结果范围内的预览起点和时长。");
        seconds = Math.Min(seconds, job.Seconds - at);
        await CheckJobSourcesAsync(job, token);
        TranscodePlan plan = Plan(job, previewSide);
        Directory.CreateDirectory(folder);
        string extension = cover ? ".png" : output.Container == "MKV" ? ".mkv" : ".mp4";
        string target = Path.Combine(folder, "渲染_" + Guid.NewGuid().ToString("N") + extension);
        progress(new("准备效果画面", 0));

        List<string> arguments = ["-hide_banner", "-nostdin", "-v", "error", "-y", "-filter_complex_threads", "2"];
        List<string> graph = [];
        int inputs = 0;
        double speed = style.Speed;
        double sourceStart = job.Start + at * speed;
        arguments.AddRange(["-ss", N(sourceStart), "-t", N(seconds * speed + 1 / plan.Fps), "-i", job.Source.Path]);
        int main = inputs++;

        // The picture: speed, frame step, crop/mirror/turn and fit to the plan, colour, denoise.
        double canvas = plan.Width / (double)plan.Height;
        FrameAdjustment frame = output.Fill
            ? CanvasFit.Apply(style.Frame, job.Source.DisplayAspect, canvas, true) with { Scale = style.Frame.Scale }
            : style.Frame;
        string deinterlace = job.Source.Interlaced ? "bwdif=mode=send_frame:parity=auto:deint=interlaced," : "";
        string step = style.FrameStep > 1 ? $",framestep={style.FrameStep}" : "";
        string denoise = style.Denoise ? ",hqdn3d=3:2:4:3" : "";
        graph.Add($"[{main}:V:0]{deinterlace}scale=trunc(iw*sar/2)*2:ih,setsar=1,setpts=(PTS-STARTPTS)/{N(speed)}{step},fps={plan.Rate}," +
            Transcoder.FrameFilter(job.Source, plan, frame) + style.Color.Filter() + denoise + "[picture0]");
        string picture = "[picture0]";

        // Pixel blend: adjacent frames, or multiply / screen with a second picture.
        EffectPixelBlend blend = style.PixelBlend;
        if (blend.Mode == "相邻帧" && blend.Strength > 0)
        {
            graph.Add($"{picture}tmix=frames=2:weights='{N(1 - blend.Strength)} {N(blend.Strength)}',format=yuv420p[picture1]");
            picture = "[picture1]";
        }
        else if (blend.Mode is "正片叠底" or "滤色" && blend.Strength > 0)
        {
            VideoInfo layer = blend.Source!;
            if (layer.Kind == MediaKind.Image) arguments.AddRange(["-loop", "1", "-framerate", plan.Rate, "-t", N(seconds), "-i", layer.Path]);
            else arguments.AddRange(["-stream_loop", "-1", "-ss", N(at % Math.Max(.034, layer.Duration)), "-i", layer.Path]);
            int index = inputs++;
            string mode = blend.Mode == "正片叠底" ? "multiply" : "screen";
            graph.Add($"[{index}:V:0]scale={plan.Width}:{plan.Height},setsar=1,fps={plan.Rate},format=gbrp[blendlayer]");
            graph.Add($"{picture}format=gbrp[blendbase]");
            graph.Add($"[blendbase][blendlayer]blend=all_mode={mode}:all_opacity={N(blend.Strength)}:shortest=1,format=yuv420p[picture1]");
            picture = "[picture1]";
        }

        // Entry motion and animation, on the clock of the whole finished clip, composed onto a
        // black canvas like the timeline renderer does.
        CompositionClip clip = new(Guid.NewGuid(), job.Source.Path, job.Source, 0, 0, job.Seconds, false) { Motion = style.Motion };
        VisualAnimation animation = style.Animation;
        string zoom = animation.StartScale != 1 || animation.EndScale != 1 ? animation.ZoomFilter(at, job.Seconds, plan.Width, plan.Height, plan.Fps) : "";
        graph.Add($"{picture}format=rgba{zoom}{WorkflowProduction.MotionFilter(clip, at, plan.Width, plan.Height)}{animation.FadeFilter(at, job.Seconds)}[layer]");
        string x = style.Motion == "slide" ? $"{N(plan.Width * .15)}*max(0,1-(t+{N(at)})/0.4)" : "0";
        string y = "0";
        if (animation.StartX != animation.EndX || animation.StartY != animation.EndY || animation.StartX != 0 || animation.StartY != 0)
        {
            string position = animation.PositionExpression(at, job.Seconds, "t");
            x += $"+{N(plan.Width / 2.0)}*({N(animation.StartX)}+{N(animation.EndX - animation.StartX)}*({position}))";
            y += $"+{N(plan.Height / 2.0)}*({N(animation.StartY)}+{N(animation.EndY - animation.StartY)}*({position}))";
        }
        graph.Add($"color=c=black:s={plan.Width}x{plan.Height}:r={plan.Rate}:d={N(seconds)},format=rgba[canvas]");
        graph.Add($"[canvas][layer]overlay=x='{x}':y='{y}':eof_action=repeat:format=auto[stage0]");
        string stage = "[stage0]";
        int stages = 0;

        // Overlays: picture-in-picture, stickers and video watermarks, each in its box and window.
        List<string> sounds = [];
        foreach (EffectBatchOverlay overlay in style.Overlays)
        {
            VideoInfo source = overlay.Source!;
            double end = overlay.End > 0 ? Math.Min(overlay.End, job.Seconds) : job.Seconds;
            if (end <= at || overlay.Start >= at + seconds) continue;
            double lead = Math.Max(0, overlay.Start - at), skip = Math.Max(0, at - overlay.Start);
            if (source.Kind == MediaKind.Image) arguments.AddRange(["-loop", "1", "-framerate", plan.Rate, "-t", N(seconds), "-i", source.Path]);
            else
            {
                if (overlay.Loop) arguments.AddRange(["-stream_loop", "-1"]);
                arguments.AddRange(["-ss", N(overlay.Loop ? skip % Math.Max(.034, source.Duration) : Math.Min(skip, source.Duration)), "-i", source.Path]);
            }
            int index = inputs++;
            int boxWidth = Even(plan.Width * overlay.Width), boxHeight = Even(plan.Height * overlay.Height);
            graph.Add($"[{index}:V:0]scale=trunc(iw*sar/2)*2:ih,setsar=1,scale={boxWidth}:{boxHeight}:force_original_aspect_ratio=decrease,fps={plan.Rate}," +
                $"format=rgba,colorchannelmixer=aa={N(overlay.Opacity)},setpts=PTS-STARTPTS+{N(lead)}/TB[overlay{index}]");
            string window = $"between(t,{N(lead)},{N(end - at)})";
            graph.Add($"{stage}[overlay{index}]overlay=x='{N(overlay.X)}*(W-w)':y='{N(overlay.Y)}*(H-h)':enable='{window}':eof_action=pass:format=auto[stage{++stages}]");
            stage = $"[stage{stages}]";
            if (!cover && overlay.MixAudio && source.Kind == MediaKind.Video && source.AudioTracks > 0 && overlay.Volume > 0)
            {
                graph.Add($"[{index}:a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,asetpts=PTS-STARTPTS,atrim=duration={N(Math.Max(.001, end - at - lead))}," +
                    $"adelay={N(lead * 1000)}:all=1,volume={N(overlay.Volume)}[overlaysound{index}]");
                sounds.Add($"[overlaysound{index}]");
            }
        }

        // Text and image watermarks are drawn as full-frame PNGs and shown in their windows; an
        // End of 0 means to the end of the clip.
        foreach (WatermarkOptions watermark in style.Watermarks)
        {
            WatermarkOptions drawn = watermark.Clone();
            if (drawn.End == 0) drawn.End = 7200;
            double end = watermark.End > 0 ? watermark.End : job.Seconds;
            if (end <= at || watermark.Start >= at + seconds) continue;
            string png = await WatermarkAsync(drawn, plan, job.Dependencies, Path.Combine(folder, "水印"), token);
            arguments.AddRange(["-loop", "1", "-framerate", plan.Rate, "-t", N(seconds), "-i", png]);
            int index = inputs++;
            graph.Add($"{stage}[{index}:V:0]overlay=0:0:enable='between(t,{N(Math.Max(0, watermark.Start - at))},{N(end - at)})':format=auto[stage{++stages}]");
            stage = $"[stage{stages}]";
        }
        graph.Add($"{stage}trim=duration={N(seconds)},setpts=PTS-STARTPTS,format=yuv420p[outv]");

        // Sound: original (speed, volume) unless muted, looping music and overlay sound, mixed
        // into one stereo track, optionally loudness-normalised, exactly as long as the picture.
        if (!cover)
        {
            if (!style.Muted && job.Source.AudioTracks > 0 && style.OriginalVolume > 0)
            {
                graph.Add($"[{main}:a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,asetpts=PTS-STARTPTS{Tempo(speed)},volume={N(style.OriginalVolume)}[original]");
                sounds.Insert(0, "[original]");
            }
            if (style.Music is { } music && style.MusicVolume > 0)
            {
                arguments.AddRange(["-stream_loop", "-1", "-ss", N(at % Math.Max(.034, music.Duration)), "-i", music.Path]);
                int index = inputs++;
                graph.Add($"[{index}:a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,atrim=duration={N(seconds)},asetpts=PTS-STARTPTS,volume={N(style.MusicVolume)}[music]");
                sounds.Add("[music]");
            }
            string normalize = style.NormalizeAudio ? ",loudnorm=I=-16:TP=-1.5:LRA=11,aresample=48000" : "";
            graph.Add(sounds.Count == 0
                ? $"anullsrc=r=48000:cl=stereo,atrim=duration={N(seconds)}[outa]"
                : string.Concat(sounds) + $"amix=inputs={sounds.Count}:normalize=0:duration=longest:dropout_transition=0{normalize},alimiter=limit=0.95:level=0,apad,atrim=duration={N(seconds)}[outa]");
        }

        try
        {
            // The graph is bounded (at most four overlays and four watermarks), so it is passed
            // inline, which every ffmpeg release accepts.
            arguments.AddRange(["-filter_complex", string.Join(';', graph), "-map", "[outv]"]);
            if (cover) arguments.AddRange(["-frames:v", "1", "-c:v", "png", "-update", "1", target]);
            else
            {
                arguments.AddRange(["-map", "[outa]", "-t", N(seconds), "-c:v", "libx264", "-preset", previewSide > 0 ? "ultrafast" : "medium",
                    "-b:v", $"{plan.BitrateMbps}M", "-maxrate", $"{plan.BitrateMbps * 3 / 2}M", "-bufsize", $"{plan.BitrateMbps * 2}M",
                    "-r", plan.Rate, "-fps_mode", "cfr", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-ar", "48000", "-ac", "2",
                    "-map_metadata", "-1", "-map_chapters", "-1"]);
                if (output.Container == "MP4") arguments.AddRange(["-movflags", "+faststart"]);
                arguments.AddRange(["-progress", "pipe:1", "-nostats", target]);
            }
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, arguments, folder, token, line =>
            {
                Match match = Regex.Match(line, @"^out_time_us=(\d+)");
                if (match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long micro))
                    progress(new("生成效果画面", Math.Clamp(micro / 1_000_000d / seconds, 0, 1) * .95));
            });
            if (!File.Exists(target) || new FileInfo(target).Length == 0) throw new IOException("效果画面没有生成，请检查方案后重试。");
            // A source or dependency that changed during the render makes the result unusable.
            await CheckJobSourcesAsync(job, token);
            progress(new("效果画面已生成", 1));
            return target;
        }
        catch
        {
            if (File.Exists(target)) File.Delete(target);
            throw;
        }
    }

    /// <summary>
    /// The atempo chain for a speed: each atempo stays within 0.5 to 2, so 0.25 becomes two halves
    /// and 4 becomes two doublings.
    /// </summary>
    private static string Tempo(double speed)
    {
        string chain = "";
        while (speed < .5) { chain += ",atempo=0.5"; speed /= .5; }
        while (speed > 2) { chain += ",atempo=2"; speed /= 2; }
        return Math.Abs(speed - 1) < .000001 ? chain : chain + ",atempo=" + N(speed);
    }
}
