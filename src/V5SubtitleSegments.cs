/*
 * Splits a long 30 fps video into parts of at most 300 seconds. Each part is sent to the
 * subtitle-erase tool, and the results are joined into one video that keeps the source audio.
 * Short, small sources, or folders that already hold a whole-video task file, go straight to the
 * client. A JSON state file in the folder records the source hash, the part boundaries, each cut's
 * hash and each result. A rerun reuses the saved cuts and results instead of submitting them
 * again. Every recorded file is hashed again before it is used, and any mismatch throws instead of
 * resubmitting.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

internal static class V5SubtitleSegments
{
    /// <summary>
    /// Part length in seconds; 9000 frames at 30 fps is the same 300 seconds.
    /// </summary>
    internal const double SecondsPerPart = 300;

    internal static async Task<VolcMediaKitResult> ProcessAsync(
        IVolcMediaKitClient client, string source, string folder,
        Action<string> progress, CancellationToken token,
        Func<CancellationToken, Task>? current = null)
    {
        Transcoder probe = new();
        VideoInfo original = await probe.ProbeAsync(source, token);
        // Both limits must hold to skip splitting. A 200-second clip of 600 MB still goes through
        // the segmented path.
        if ((original.Duration <= SecondsPerPart && original.Bytes < 500_000_000) ||
            File.Exists(Path.Combine(folder, "任务收据.dpapi")))
        {
            return await client.ProcessAsync(
                VolcMediaKitTool.SubtitleErasePro, source, folder, progress,
                token, current);
        }
        Directory.CreateDirectory(folder);
        // daysLock is held with FileShare.None until the finally block, so a second run on the
        // same folder fails to open it instead of processing alongside this one.
        FileStream daysLock = new(
            Path.Combine(folder, "segments.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // Sharing only Read keeps other writers off the source while its hash is in use.
            await using FileStream sourceLock = new(
                source, FileMode.Open, FileAccess.Read, FileShare.Read);
            string sourceHash = await ProjectTransport.HashAsync(source, token);
            string state = Path.Combine(folder, "完整字幕处理分段.json");
            // A state file that deserializes to null throws rather than being replaced by a fresh
            // plan.
            State records = File.Exists(state)
                ? JsonSerializer.Deserialize<State>(
                    await File.ReadAllTextAsync(state, token), JsonStore.Options) ??
                    throw new IOException("分段字幕处理记录为空，不重复提交。")
                : new State { SourceHash = sourceHash, SourceInfo = original };
            // A saved plan is only reused for the same revision, source hash and probed info.
            if (records.Revision != 1 || records.SourceHash != sourceHash ||
                records.SourceInfo != original)
                throw new IOException("长视频字幕处理来源变化，原请求和结果保留。");
            // For a 754.2 s source: 754.2 × 30 rounds to 22626 frames.
            long originalFrames = checked((long)Math.Round(original.Duration * 30));
            if (Math.Abs(original.Fps - 30) > .01 || originalFrames <= 0)
                throw new IOException(
                    "长视频字幕分段需使用已完成30帧转码的当前候选，未提交新请求。");
            if (records.Parts.Count == 0)
            {
                // For 22626 frames, the parts start at frames 0, 9000 and 18000. That gives spans
                // of 0–300 s, 300–600 s and 600–754.2 s.
                for (long start = 0; start < originalFrames; start += 9000)
                    records.Parts.Add(new Part
                    { Start = start / 30.0, End = Math.Min(originalFrames, start + 9000) / 30.0 });
                // The plan is saved before any cut, so later runs reuse the same boundaries.
                await JsonStore.SaveAsync(state, records, token);
            }
            double end = 0;
            foreach (Part part in records.Parts)
            {
                // Each part must begin within 0.001 s of where the previous one ended. It must be
                // non-empty, at most 300.001 s long, and must not end past the source.
                if (Math.Abs(part.Start - end) > .001 || part.End <= part.Start ||
                    part.End - part.Start > 300.001 ||
                    part.End > originalFrames / 30.0 + .001)
                    throw new IOException("字幕分段存在空隙、重叠或范围变化，停止重新收费。");
                end = part.End;
            }
            // The last part's end must reach the full frame-rounded duration.
            if (Math.Abs(end - originalFrames / 30.0) > .001)
                throw new IOException("字幕分段没有覆盖完整候选，未提交新请求。");
            foreach (Part part in records.Parts)
            {
                token.ThrowIfCancellationRequested();
                if (current != null) await current(token);
                // The 1-based position gives a stable folder and file id, for example part-000001.
                int number = records.Parts.IndexOf(part) + 1;
                string id = "part-" + number.ToString("D6",
                    System.Globalization.CultureInfo.InvariantCulture);
                // An empty InputHash means this part has not been cut yet.
                if (part.InputHash.Length == 0)
                {
                    string part_video = Path.Combine(folder, id + ".mp4");
                    // Because -ss comes before -i, ffmpeg seeks in the input. The cut is
                    // re-encoded at 30 fps with square pixels.
                    await ProcessRunner.RunAsync(probe.Ffmpeg, new[]
                    { "-v", "error", "-nostdin", "-y", "-ss", N(part.Start),
                    "-i", source, "-t", N(part.End - part.Start), "-vf",
                    "setsar=1,fps=30", "-c:v", "libx264", "-preset", "fast",
                    "-crf", "18", "-maxrate", "8M", "-bufsize", "16M", "-c:a", "aac",
                    "-b:a", "128k", "-map_metadata", "-1", part_video }, folder, token);
                    VideoInfo cutInfo = await probe.ProbeAsync(part_video, token);
                    // The cut must be within 0.15 s of the planned span and under 1,000,000,000
                    // bytes.
                    if (Math.Abs(cutInfo.Duration - (part.End - part.Start)) > .15 ||
                        cutInfo.Bytes >= 1_000_000_000)
                        throw new IOException(
                            "字幕处理片段没有完整准备好，尚未提交该段云请求。");
                    part.Input = part_video;
                    part.InputHash = await ProjectTransport.HashAsync(part_video, token);
                    // Input and hash are saved together, so a later run skips re-cutting only once
                    // the hash is known.
                    await JsonStore.SaveAsync(state, records, token);
                }
                // This also checks a cut made by an earlier run, catching a file that changed on
                // disk.
                await MatchAsync(part.Input, part.InputHash, token);
                if (part.Result == null)
                {
                    progress($"原字幕云端处理 · 第{number}/{records.Parts.Count}段；" +
                        "成功段复用，未知任务仅恢复查询");
                    part.Result = await client.ProcessAsync(
                        VolcMediaKitTool.SubtitleErasePro, part.Input,
                        Path.Combine(folder, id + "-task"), progress, token, current);
                    if (!part.Result.TechnicalValidationPassed ||
                        part.Result.SourceHash != part.InputHash ||
                        part.Result.Info == null ||
                        Math.Abs(part.Result.Info.Duration - (part.End - part.Start)) > .15)
                        throw new IOException("字幕处理结果与该段来源不符，已付费记录保留。");
                    // CancellationToken.None lets a returned result be written even if
                    // cancellation is requested at this point.
                    await JsonStore.SaveAsync(state, records, CancellationToken.None);
                }
                // The same checks run again here, because the result may have been loaded from the
                // state file.
                if (!part.Result.TechnicalValidationPassed ||
                    part.Result.SourceHash != part.InputHash ||
                    part.Result.Info == null ||
                    Math.Abs(part.Result.Info.Duration - (part.End - part.Start)) > .15)
                    throw new IOException("保存的字幕处理结果与该段来源不符，停止重复收费。");
                await MatchAsync(part.Result.Path, part.Result.Hash, token);
                await MatchAsync(part.Result.ReceiptPath, part.Result.ReceiptHash, token);
            }
            if (records.OutputHash.Length == 0)
            {
                string concat = Path.Combine(folder, "concat.txt");
                // Backslashes become forward slashes, and each single quote becomes '\'' to fit
                // the concat list's quoting. The file is UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(concat, string.Join('\n',
                    records.Parts.Select(part =>
                        "file '" + Path.GetFullPath(part.Result!.Path).Replace('\\', '/')
                            .Replace("'", "'\\''", StringComparison.Ordinal) +
                        "'")) + "\n", new UTF8Encoding(false), token);
                string video = Path.Combine(folder, "完整擦字幕视频.mp4");
                // Video streams are copied from the joined parts. Audio is copied from the
                // source's first audio track. Output is trimmed to the source duration.
                await ProcessRunner.RunAsync(probe.Ffmpeg, new[]
                { "-v", "error", "-nostdin", "-y", "-f", "concat", "-safe", "0",
                "-i", concat, "-i", source, "-map", "0:v:0", "-map", "1:a:0",
                "-c:v", "copy", "-c:a", "copy", "-t", N(original.Duration),
                "-map_metadata", "-1", "-movflags", "+faststart", video },
                    folder, token);
                VideoInfo combined = await probe.ProbeAsync(video, token);
                // The joined file must match the source size and duration within 0.15 s, with
                // exactly one audio track at 30 fps.
                if (combined.Width != original.Width ||
                    combined.Height != original.Height ||
                    Math.Abs(combined.Duration - original.Duration) > .15 ||
                    combined.AudioTracks != 1 || Math.Abs(combined.Fps - 30) > .01)
                    throw new IOException("完整字幕处理拼接的尺寸、时长或原声轨检查失败，已付费分段保留。");
                // A full decode to the null muxer with -xerror fails on the first decoding error.
                await ProcessRunner.RunAsync(probe.Ffmpeg, new[]
                { "-v", "error", "-xerror", "-nostdin", "-i", video, "-f", "null", "-" },
                    folder, token);
                records.Output = video;
                records.OutputHash = await ProjectTransport.HashAsync(video, token);
                records.OutputInfo = combined;
                await JsonStore.SaveAsync(state, records, token);
            }
            // The source and the joined output are hashed again just before the result is built,
            // including on runs that reused a saved output.
            await MatchAsync(source, sourceHash, token);
            await MatchAsync(records.Output, records.OutputHash, token);
            if (current != null) await current(token);
            // The state file serves as the receipt. Quality and subtitle removal are left
            // unverified.
            VolcMediaKitResult complete = new()
            {
                Path = records.Output,
                Hash = records.OutputHash,
                SourceHash = sourceHash,
                Info = records.OutputInfo,
                ToolName = "erase-subtitle-pro",
                TaskId = "segmented-" + records.Parts.Count,
                ReceiptPath = state,
                ReceiptHash = await ProjectTransport.HashAsync(state, token),
                TechnicalValidationPassed = true,
                QualityAccepted = false,
                SubtitlesRemovedVerified = false,
                FeeState = $"{records.Parts.Count}段按完整处理分钟预留；成功段复用，实际费用以火山账单为准。"
            };
            return complete;
        }
        finally { await daysLock.DisposeAsync(); }
    }
    /// <summary>
    /// Formats with up to 8 decimals and no trailing zeros: 300 gives "300", 754.2 gives "754.2".
    /// </summary>
    private static string N(double value) =>
        value.ToString("0.########",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws unless the hash has 64 characters, the file exists and its current hash equals it. A
    /// null path fails the existence check.
    /// </summary>
    private static async Task MatchAsync(string? path, string hash,
        CancellationToken token)
    {
        if (hash.Length != 64 || !File.Exists(path) ||
            await ProjectTransport.HashAsync(path, token) != hash)
            throw new IOException("字幕处理的来源、成功片段或回执变化，停止重复收费。");
    }
    /// <summary>
    /// One planned span in seconds, its cut file and hash, and the tool's result once it has been
    /// received.
    /// </summary>
    private sealed class Part
    {
        public double Start { get; set; }
        public double End { get; set; }
        public string Input { get; set; } = "";
        public string InputHash { get; set; } = "";
        public VolcMediaKitResult? Result { get; set; }
    }
    /// <summary>
    /// Persisted plan for one source. Output and OutputHash stay empty until the joined video
    /// passes its checks.
    /// </summary>
    private sealed class State
    {
        public int Revision { get; set; } = 1;
        public string SourceHash { get; set; } = "";
        public VideoInfo? SourceInfo { get; set; }
        public List<Part> Parts { get; set; } = new();
        public string Output { get; set; } = "";
        public string OutputHash { get; set; } = "";
        public VideoInfo? OutputInfo { get; set; }
    }
}
