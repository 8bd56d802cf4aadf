/*
 * Reads media facts with ffprobe, re-encodes one source into a constant-bitrate H.264/AAC MP4 with
 * ffmpeg, proves the result changed, and runs whole batches that can be resumed. ExportAsync hands
 * composition jobs, segment jobs and jobs with reversed clips to other exporters. Otherwise it
 * encodes into a temporary file beside the output, decodes it fully, probes and checks it, hashes
 * both files, saves the check record, and only then moves the file into place. RunBatchAsync holds
 * a lock file while it walks the jobs in order. It accepts an existing output only when its record
 * and MD5 still match, and it saves the batch after every job.
 */
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
namespace VideoWorkbench;

/// <summary>
/// The check record saved beside every output as "*.校验.json": what was read from the source and
/// the output, the plan asked for, both MD5 digests and how many of size, frame rate and bitrate
/// really changed. Resuming a batch or a creation task compares an existing output against it.
/// </summary>
public sealed record TranscodeReport(VideoInfo Source, VideoInfo Output, TranscodePlan Requested, string SourceMd5,
    string OutputMd5, int VerifiedChanges, string Note)
{
    /// <summary>
    /// Clips, Segments and Composition are kept so RunBatchAsync can compare a resumed job against
    /// them; a null list there counts as empty.
    /// </summary>
    public List<ClipRange>? Clips { get; init; }
    public List<TrackSegment>? Segments { get; init; }
    public CompositionProject? Composition { get; init; }
    /// <summary>MD5 of every source file by path, for outputs built from several sources.</summary>
    public Dictionary<string, string>? SourceFiles { get; init; }
}

/// <summary>
/// Holds no fields; ffmpeg and ffprobe are looked up through ProcessRunner.Locate on every access.
/// </summary>
public sealed class Transcoder
{
    public string Ffmpeg => ProcessRunner.Locate("ffmpeg");
    string Ffprobe => ProcessRunner.Locate("ffprobe");
    /// <summary>
    /// Parses "n" or "n/d", so "30000/1001" gives 29.97 and "25" gives 25. Unparsable text, more
    /// than two parts, or a denominator of zero or less all give 0, which callers treat as missing.
    /// </summary>
    internal static double Rate(string text)
    {
        var pieces = text.Split('/');
        if (!double.TryParse(pieces[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return 0;
        if (pieces.Length == 1) return n;
        if (pieces.Length != 2 || !double.TryParse(pieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || d <= 0) return 0;
        return n / d;
    }
    /// <summary>
    /// ffprobe may write numbers as JSON strings or as raw numbers, so both are routed through
    /// Rate; a missing property or non-numeric text gives 0.
    /// </summary>
    static double Value(JsonElement node, string name)
    {
        if (!node.TryGetProperty(name, out var item)) return 0;
        var raw = item.ValueKind == JsonValueKind.String ? item.GetString() ?? "0" : item.GetRawText();
        return Rate(raw);
    }
    static string Text(JsonElement node, string name)
        => node.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";
    public async Task<VideoInfo> ProbeAsync(string path, CancellationToken token = default)
    {
        path = Path.GetFullPath(path);
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("找不到视频，请重新添加素材。", path);
        // The JSON output lists every stream and the container, so one ffprobe run is enough for
        // all the checks below.
        var raw = await ProcessRunner.RunAsync(Ffprobe, ["-v", "error", "-show_streams", "-show_format", "-of", "json", path], token: token);
        using var document = JsonDocument.Parse(raw);
        var streams = document.RootElement.GetProperty("streams").EnumerateArray().ToArray();
        // Skips video streams flagged as attached pictures, such as embedded cover art, so the
        // first real picture stream is chosen.
        var video = streams.FirstOrDefault(s => Text(s, "codec_type") == "video" &&
            (!s.TryGetProperty("disposition", out var display) || Value(display, "attached_pic") != 1));
        var format = document.RootElement.GetProperty("format");
        var audio = streams.Where(s => Text(s, "codec_type") == "audio").ToArray();
        // With no video stream, an audio file needs at least one audio track and a positive finite
        // container duration. It is given placeholder 1280x720 at 30 fps, with bitrate 0 marked as
        // estimated.
        if (video.ValueKind == JsonValueKind.Undefined)
        {
            var duration = Value(format, "duration");
            if (audio.Length == 0 || !double.IsFinite(duration) || duration <= 0)
                throw new IOException("此文件没有可用的视频、图片或音频内容。");
            return new(path, 1280, 720, 1280.0 / 720, 30, 0, true, Text(audio[0], "codec_name"), duration, audio.Length,
                file.Length, file.LastWriteTimeUtc.Ticks, false, false) { Kind = MediaKind.Audio };
        }
        // Whether the picture is a still image is decided by file extension only, not by anything
        // ffprobe reports.
        var kind = MediaFileTypes.Images.Contains(file.Extension) ? MediaKind.Image : MediaKind.Video;
        var width = (int)Value(video, "width");
        var height = (int)Value(video, "height");
        // The display aspect is width times sample aspect over height, so 720x576 with SAR 16:15
        // gives 1.333. A missing or "0:1" SAR parses to 0 and is treated as 1.
        var sar = Rate(Text(video, "sample_aspect_ratio").Replace(':', '/'));
        var aspect = width * (sar > 0 ? sar : 1) / height;
        if (video.TryGetProperty("side_data_list", out var sideData))
            foreach (var side in sideData.EnumerateArray())
                if (Math.Abs(Value(side, "rotation")) % 180 > 45) { (width, height) = (height, width); aspect = 1 / aspect; break; }
        var duration2 = Value(video, "duration");
        // Stream duration falls back to the container duration when the stream has none.
        if (duration2 <= 0) duration2 = Value(format, "duration");
        var fps = Value(video, "avg_frame_rate");
        if (fps <= 0) fps = Value(video, "r_frame_rate");
        // Still images get a fixed 5 seconds at 30 fps, replacing whatever ffprobe reported.
        if (kind == MediaKind.Image) { duration2 = 5; fps = 30; }
        if (width <= 0 || height <= 0 || !double.IsFinite(duration2) || duration2 <= 0 || !double.IsFinite(fps) || fps <= 0 || !double.IsFinite(aspect) || aspect <= 0)
            throw new IOException("视频时长、尺寸或帧率信息无效。");
        var bitrate = (long)Value(video, "bit_rate");
        var estimatedBitrate = bitrate <= 0;
        // Without a stream bitrate, video bitrate is estimated as container bitrate minus all
        // audio bitrates, floored at 0; for example, 8,000,000 minus 192,000 gives 7,808,000.
        if (estimatedBitrate) bitrate = Math.Max(0, (long)Value(format, "bit_rate") - (long)audio.Sum(s => Value(s, "bit_rate")));
        var field = Text(video, "field_order");
        // Only the four explicit field orders count as interlaced; "progressive", "unknown" or a
        // missing value do not.
        var interlaced = field is "tt" or "bb" or "tb" or "bt";
        var transfer = Text(video, "color_transfer");
        // PQ (smpte2084) and HLG (arib-std-b67) transfer curves mark the source as HDR.
        var hdr = transfer is "smpte2084" or "arib-std-b67";
        return new(path, width, height, aspect, fps, bitrate, estimatedBitrate, Text(video, "codec_name"), duration2,
            audio.Length, file.Length, file.LastWriteTimeUtc.Ticks, interlaced, hdr) { Kind = kind };
    }
    /// <summary>
    /// Returns lowercase hex, so stored digests compare by plain string equality; the file is read
    /// sequentially through a 1 MiB buffer and may be read by others at the same time.
    /// </summary>
    public static async Task<string> Md5Async(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await MD5.HashDataAsync(stream, token)).ToLowerInvariant();
    }
    public async Task<TranscodeReport> ExportAsync(TranscodeJob job, Action<string, double> progress, CancellationToken token)
    {
        if (job.Composition is not null)
            return await CompositionRenderer.RenderAsync(job.Composition, job.Plan ?? throw new ArgumentException("请设置导出参数。"), job.Output, progress, token, false);
        if (job.Segments is not null) return await TrackExporter.ExportAsync(job, progress, token, null, false);
        var source = job.Info ?? throw new ArgumentException("请先分析素材。");
        var plan = job.Plan ?? throw new ArgumentException("请先设置转码参数。");
        // Clip validation runs only after the composition and segment paths have been ruled out,
        // since those exporters take the job as it is.
        ClipEditing.Validate(job);
        // Reversed playback is not handled by the single-input filters here, so every clip becomes
        // a track segment on the same source.
        if (job.Clips?.Any(c => c.Reversed) == true)
            return await TrackExporter.ExportAsync(new TranscodeJob
            {
                Source = job.Source, Info = job.Info, Plan = job.Plan, Output = job.Output,
                Segments = job.Clips.Select(c => new TrackSegment(job.Source, source, c.Start, c.End,
                    c.Muted, c.Frame, c.Reversed)).ToList()
            }, progress, token, job.Clips, false);
        var expectedDuration = ClipEditing.Duration(job);
        // Re-probing catches a source replaced since import: its Stamp and full path must equal
        // the stored info.
        var current = await ProbeAsync(job.Source, token);
        if (current.Stamp != source.Stamp || current.Path != source.Path)
            throw new IOException("源文件自导入后发生变化，请重新添加此素材。");
        // Existing outputs are never overwritten; RunBatchAsync deals with them before this method
        // is called.
        if (File.Exists(job.Output))
            throw new IOException("成品路径已存在。请打开已有任务查看，或新建一批，避免覆盖文件。");
        Directory.CreateDirectory(Path.GetDirectoryName(job.Output)!);
        // The unique working name sits in the output directory, so the final File.Move is a rename
        // within that directory.
        var working = Path.Combine(Path.GetDirectoryName(job.Output)!, $".转码中_{Guid.NewGuid():N}.mp4");
        // The log is written beside the output and is not removed by the finally block, so it
        // survives a failed run.
        var log = job.Output + ".log";
        var filterFile = working + ".filters.txt";
        try
        {
            progress("计算原文件 MD5", .02);
            var sourceMd5 = await Md5Async(job.Source, token);
            var filters = new List<string>();
            // Deinterlacing has to come before scaling, because the scale step would otherwise
            // blend the two fields.
            if (source.Interlaced) filters.Add("bwdif=mode=send_frame:parity=auto:deint=interlaced");
            filters.Add(FrameFilter(source, plan));
            await using (var writer = new StreamWriter(log, false))
            {
                await writer.WriteLineAsync($"H.264 重新编码：{source.SizeLabel} → {plan.Label}");
                var messages = new List<string>();
                // Equal -b:v, -minrate and -maxrate with a buffer of twice that rate (8M gives
                // 16M) plus nal-hrd=cbr force a constant bitrate. The working path must stay the
                // last element because later inserts use Count - 1.
                var arguments = new List<string>
                {
                    "-hide_banner", "-nostdin", "-y", "-filter_threads", "2",
                    "-i", job.Source, "-map", "0:V:0", "-map", "0:a?", "-sn", "-dn",
                    "-vf", string.Join(',', filters), "-r", plan.Rate, "-fps_mode", "cfr", "-c:v", "libx264", "-preset", "fast",
                    "-b:v", $"{plan.BitrateMbps}M", "-minrate", $"{plan.BitrateMbps}M", "-maxrate", $"{plan.BitrateMbps}M", "-bufsize", $"{plan.BitrateMbps * 2}M",
                    "-x264-params", "nal-hrd=cbr:force-cfr=1",
                    "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "192k", "-ar", "48000",
                    "-threads", "4", "-map_metadata", "-1", "-map_chapters", "-1",
                    "-movflags", "+faststart", "-progress", "pipe:1", "-nostats", working
                };
                // For one forward clip, -ss and -t before -i seek the input, and the frame filter
                // is rebuilt with that clip's adjustment.
                if (job.Clips?.Count == 1 && !job.Clips[0].Reversed)
                {
                    var clip = job.Clips[0];
                    var input = arguments.IndexOf("-i");
                    arguments.InsertRange(input, ["-ss", FrameAdjustment.Number(clip.Start), "-t", FrameAdjustment.Number(clip.Duration)]);
                    var videoFilter = arguments.IndexOf("-vf");
                    // The output length is rounded up to whole frames: 10.01 s at 30 fps gives
                    // ceil(300.3 - 0.00001) = 301 frames, or 10.0333 s. tpad clones the last frame
                    // for two frame times and apad extends audio, so the output can reach that
                    // length.
                    var frames = Math.Ceiling(expectedDuration * plan.Fps - .00001) / plan.Fps;
                    arguments[videoFilter + 1] = FrameFilter(source, plan, clip.Frame) +
                        ",tpad=stop_mode=clone:stop_duration=" + FrameAdjustment.Number(2 / plan.Fps);
                    arguments.InsertRange(arguments.Count - 1, ["-t", FrameAdjustment.Number(frames)]);
                    if (source.AudioTracks > 0)
                        arguments.InsertRange(arguments.Count - 1, ["-af", (clip.Muted ? "volume=0," : "") + "apad"]);
                }
                else if (job.Clips is not null)
                {
                    // RemoveRange(mapIndex, 4) drops both "-map" pairs, and the next removal drops
                    // "-vf" with its value. Both are replaced by a filter_complex script read from
                    // the file, which maps the edited video and one output per audio track.
                    var mapIndex = arguments.IndexOf("-map");
                    arguments.RemoveRange(mapIndex, 4);
                    var vf = arguments.IndexOf("-vf");
                    arguments.RemoveRange(vf, 2);
                    await File.WriteAllTextAsync(filterFile, EditFilter(job), token);
                    var map = new List<string> { "-filter_complex_threads", "2", "-/filter_complex", filterFile, "-map", "[editedv]" };
                    for (int i = 0; i < source.AudioTracks; i++) map.AddRange(["-map", $"[editeda{i}]"]);
                    arguments.InsertRange(mapIndex, map);
                }
                // The ffmpeg error is held back so the collected output is written to the log
                // before the failure propagates.
                Exception? ffmpegError = null;
                try { await ProcessRunner.RunAsync(Ffmpeg, arguments, Path.GetDirectoryName(job.Output), token,
                    line =>
                    {
                        // Captured lines are capped at 20,000 to bound memory on long runs.
                        lock (messages) if (messages.Count < 20000) messages.Add(line);
                        if (!line.StartsWith("out_time_us=", StringComparison.Ordinal)) return;
                        // Encoded time is mapped onto 5% to 80% of overall progress: 30 s of a 60
                        // s job reports 0.05 + 0.75 × 0.5 = 0.425.
                        if (long.TryParse(line[12..], out var microseconds))
                            progress("正在重新编码", .05 + .75 * Math.Clamp(microseconds / 1_000_000.0 / expectedDuration, 0, 1));
                    }); }
                catch (Exception ex) { ffmpegError = ex; }
                foreach (var line in messages) await writer.WriteLineAsync(line);
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                if (ffmpegError is not null) ExceptionDispatchInfo.Capture(ffmpegError).Throw();
            }
            progress("完整解码检查", .82);
            // A full decode to the null muxer with -xerror fails on the first decode error, which
            // catches damaged output that probing alone would miss.
            await ProcessRunner.RunAsync(Ffmpeg,
                    ["-hide_banner", "-nostdin", "-v", "error", "-xerror", "-i", working, "-map", "0:v:0", "-map", "0:a?", "-f", "null", "-"],
                    token: token);
            var result = await ProbeAsync(working, token);
            // Duration may drift by the larger of 0.3 s and two frames; at 30 fps two frames are
            // 0.067 s, so 0.3 s applies.
            if (result.Codec != "h264" || result.Width != plan.Width || result.Height != plan.Height ||
                Math.Abs(result.Fps - plan.Fps) > .002 || result.AudioTracks != source.AudioTracks ||
                Math.Abs(result.Duration - expectedDuration) > Math.Max(.3, 2 / plan.Fps))
                throw new IOException("输出文件的编码、尺寸、帧率、音轨数量或剪辑时长未通过检查。");
            // Counts changed properties: size, frame rate beyond 0.005, and bitrate only when the
            // source bitrate was measured rather than estimated. At least two must change.
            var differences = (result.Width != source.Width || result.Height != source.Height ? 1 : 0) +
                              (Math.Abs(result.Fps - source.Fps) > .005 ? 1 : 0) +
                              (!source.EstimatedBitrate && TranscodePlan.BitrateDifferent(source.Bitrate, result.Bitrate) ? 1 : 0);
            if (differences < 2) throw new IOException("实际输出未达到至少两项参数变化，请选择自动帧率后重试。");
            progress("计算成品 MD5", .95);
            var outputMd5 = await Md5Async(working, token);
            if (sourceMd5 == outputMd5) throw new IOException("输出与原文件 MD5 相同，未生成有效的新文件。");
            // Length and write time are checked again after encoding, so a source edited during
            // the run is not delivered.
            var latest = new FileInfo(job.Source);
            if (latest.Length != source.Bytes || latest.LastWriteTimeUtc.Ticks != source.ModifiedTicks)
                throw new IOException("转码期间源文件发生变化，本条未交付，请重新导入。");
            // The record stores the final output path rather than the working file's path.
            var report = new TranscodeReport(source, result with { Path = job.Output }, plan, sourceMd5, outputMd5,
                differences, "码率设置为编码目标，报告记录实测平均码率。MD5 变化仅表示文件字节不同，不表示平台审核、查重或推荐结果。")
            { Clips = job.Clips?.ToList() };
            // The record is saved before the move. Cancellation is then checked once more, so a
            // cancelled job never publishes its output; the move itself also refuses to replace a
            // file that appeared meanwhile.
            await JsonStore.SaveAsync(job.Output + ".校验.json", report, token);
            token.ThrowIfCancellationRequested();
            File.Move(working, job.Output, false);
            progress("已完成", 1);
            return report;
        }
        finally { if (File.Exists(working)) File.Delete(working); if (File.Exists(filterFile)) File.Delete(filterFile); }
    }
    /// <summary>
    /// Splits the first video stream and every audio track into one copy per clip. Each copy is
    /// trimmed and its timestamps reset, and the copies are joined in clip order. Audio is
    /// resampled to 48 kHz, padded and cut to the clip duration so it matches the video. Two clips
    /// with one track end in "[cv0][ca0_0][cv1][ca0_1]concat=n=2:v=1:a=1[editedv][editeda0]".
    /// </summary>
    static string EditFilter(TranscodeJob job)
    {
        var clips = ClipEditing.Ranges(job);
        var audioCount = job.Info!.AudioTracks;
        var filters = new List<string>();
        filters.Add($"[0:V:0]split={clips.Count}{string.Concat(Enumerable.Range(0, clips.Count).Select(i => $"[v{i}]"))}");
        for (int a = 0; a < audioCount; a++)
            filters.Add($"[0:a:{a}]asplit={clips.Count}{string.Concat(Enumerable.Range(0, clips.Count).Select(i => $"[a{a}_{i}]"))}");
        for (int i = 0; i < clips.Count; i++)
        {
            var clip = clips[i];
            var ss = clip.Start.ToString("0.########", CultureInfo.InvariantCulture);
            var end = clip.End.ToString("0.########", CultureInfo.InvariantCulture);
            var frame = (job.Info.Interlaced ? "bwdif=mode=send_frame:parity=auto:deint=interlaced," : "") + FrameFilter(job.Info, job.Plan!, clip.Frame);
            filters.Add($"[v{i}]trim=start={ss}:end={end},setpts=PTS-STARTPTS,{frame}[cv{i}]");
            for (int a = 0; a < audioCount; a++)
                filters.Add($"[a{a}_{i}]atrim=start={ss}:end={end},asetpts=PTS-STARTPTS,aresample=48000,apad,atrim=duration={clip.Duration.ToString("0.########", CultureInfo.InvariantCulture)}{(clip.Muted ? ",volume=0" : "")}[ca{a}_{i}]");
        }
        var inputs = string.Concat(Enumerable.Range(0, clips.Count).Select(i =>
            $"[cv{i}]{string.Concat(Enumerable.Range(0, audioCount).Select(a => $"[ca{a}_{i}]"))}"));
        filters.Add($"{inputs}concat=n={clips.Count}:v=1:a={audioCount}[editedv]{string.Concat(Enumerable.Range(0, audioCount).Select(a => $"[editeda{a}]"))}");
        return string.Join(';', filters);
    }
    /// <summary>
    /// Fits the adjusted display aspect inside the plan size using even dimensions, then centers it
    /// on black padding. A 4:3 source in 1920x1080 first tries 1920x1440, which is too tall, so it
    /// becomes 1440x1080. A Scale below 1 shrinks the picture and pads it again, while above 1 it
    /// crops the center and scales back up; Even rounds to an even number of at least 2, so 1920 ×
    /// 0.9 gives 1728.
    /// </summary>
    internal static string FrameFilter(VideoInfo info, TranscodePlan plan, FrameAdjustment? adjustment = null)
    {
        int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
        var frame = adjustment ?? new(1, false, 0, 0, 0, 0, 0);
        frame.Validate();
        var aspect = frame.Aspect(info.DisplayAspect);
        var insideWidth = plan.Width; var insideHeight = (int)Math.Round(insideWidth / aspect / 2) * 2;
        if (insideHeight > plan.Height) { insideHeight = plan.Height; insideWidth = (int)Math.Round(insideHeight * aspect / 2) * 2; }
        insideWidth = Math.Clamp(insideWidth, 2, plan.Width);
        insideHeight = Math.Clamp(insideHeight, 2, plan.Height);
        var filter = frame.FilterBeforeFit() +
            $"scale={insideWidth}:{insideHeight}:flags=lanczos,setsar=1,pad={plan.Width}:{plan.Height}:(ow-iw)/2:(oh-ih)/2:color=black";
        if (frame.Scale < 1) filter += $",scale={Even(plan.Width * frame.Scale)}:{Even(plan.Height * frame.Scale)},pad={plan.Width}:{plan.Height}:(ow-iw)/2:(oh-ih)/2:color=black";
        else if (frame.Scale > 1) filter += $",crop={Even(plan.Width / frame.Scale)}:{Even(plan.Height / frame.Scale)}:(iw-ow)/2:(ih-oh)/2,scale={plan.Width}:{plan.Height}:flags=lanczos";
        return filter + ",format=yuv420p";
    }
    public async Task RunBatchAsync(TranscodeBatch batch, string path, Action<TranscodeJob, double> update, CancellationToken token)
    {
        // The lock file is opened with FileShare.None, so a second run on the same batch path
        // fails here instead of encoding the same jobs twice.
        await using var lease = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        foreach (var job in batch.Jobs)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // An existing output is accepted only when its check record matches this job's
                // plan, source info, clips, segments and composition, and the file's MD5 still
                // matches the record. Otherwise the job is marked unfinished rather than
                // overwritten.
                if (File.Exists(job.Output))
                {
                    var reportPath = job.Output + ".校验.json";
                    if (!File.Exists(reportPath))
                        throw new IOException("发现已有文件但缺少校验报告，请新建一批，避免覆盖。");
                    var report = JsonSerializer.Deserialize<TranscodeReport>(await File.ReadAllTextAsync(reportPath, token), JsonStore.Options);
                    bool compatible = report is not null && report.Requested == job.Plan && report.Source == job.Info &&
                        (report.Clips ?? []).SequenceEqual(job.Clips ?? []) &&
                        (report.Segments ?? []).SequenceEqual(job.Segments ?? []) &&
                        (job.Composition?.SameAs(report.Composition) ?? report.Composition is null);
                    if (!compatible || report!.OutputMd5 != await Md5Async(job.Output, token))
                        throw new IOException("已有成品与本任务校验信息不符，请新建一批。");
                    // When the batch requires high quality, a measured bitrate of 6,500,000 or
                    // less is rejected, both here and after a fresh export.
                    if (batch.HighQualityRequired() && (await ProbeAsync(job.Output, token)).Bitrate <= 6_500_000)
                        throw new IOException("成品清晰度未达到所选标准，请新建制作并调整画质。");
                    await CoverProduction.ExportAsync(job.Composition?.Cover, job.Output, token);
                    job.Status = "已完成"; job.Error = ""; update(job, 1);
                    continue;
                }
                job.Error = "";
                // The cover is verified before the long encode, so a bad cover fails the job
                // early.
                if (job.Composition?.Cover is { } cover) await CoverProduction.VerifyAsync(cover, token);
                await ExportAsync(job, (stage, value) => { job.Status = stage; update(job, value); }, token);
                if (batch.HighQualityRequired() && (await ProbeAsync(job.Output, token)).Bitrate <= 6_500_000)
                    throw new IOException("成品清晰度未达到所选标准，请新建制作并调整画质。");
                await CoverProduction.ExportAsync(job.Composition?.Cover, job.Output, token);
                job.Status = "已完成";
            }
            catch (OperationCanceledException)
            {
                // On cancellation the job is marked paused and the batch is saved with
                // CancellationToken.None so that the save itself completes, and then the
                // cancellation is rethrown to stop the batch.
                job.Status = "已暂停"; update(job, 0); await JsonStore.SaveAsync(path, batch, CancellationToken.None); throw;
            }
            catch (Exception e) { job.Status = "未完成"; job.Error = e.Message; }
            update(job, job.Status == "已完成" ? 1 : 0);
            await JsonStore.SaveAsync(path, batch, CancellationToken.None);
        }
        // A final save also covers a batch with no jobs.
        await JsonStore.SaveAsync(path, batch, CancellationToken.None);
    }
}
