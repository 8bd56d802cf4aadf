/*
 * Checks a watermark-removal job at each stage: it turns a fractional selection box into a pixel
 * rectangle, checks the source video and service configuration before submitting, and checks that
 * a server job matches the local file. After download, RestoreAudioAsync validates the processed
 * video against a probe of the source. It then copies in the source's audio and metadata,
 * validates again, and replaces the output only if every check passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal static class WatermarkRemovalProduction
{
    /// <summary>
    /// box is x, y, width, height as fractions of the frame, with 1.00001 allowing rounding at the
    /// edge. Example: {0.25, 0.5, 0.25, 0.25} on 1920x1080 gives X1=480, Y1=540, X2=ceil(960)=960,
    /// Y2=ceil(810)=810, an area of 129,600 pixels.
    /// </summary>
    internal static WatermarkRect Region(double[] box, int width, int height)
    {
        if (width < 2 || height < 2 || box.Length != 4 || box.Any(value => !double.IsFinite(value)) || box[0] < 0 || box[1] < 0 || box[2] <= 0 || box[3] <= 0 || box[0] + box[2] > 1.00001 || box[1] + box[3] > 1.00001)
            throw new IOException("请选择画面内有效的水印区域。");
        var rect = new WatermarkRect { X1 = (int)Math.Floor(box[0] * width), Y1 = (int)Math.Floor(box[1] * height), X2 = Math.Min(width, (int)Math.Ceiling((box[0] + box[2]) * width)), Y2 = Math.Min(height, (int)Math.Ceiling((box[1] + box[3]) * height)) };
        if (rect.X2 <= rect.X1 || rect.Y2 <= rect.Y1) throw new IOException("水印区域太小，请重新框选。");
        // The long cast keeps the area product from overflowing int.
        if ((long)(rect.X2 - rect.X1) * (rect.Y2 - rect.Y1) > 480_000) throw new IOException("框选面积不能超过 48 万像素。移动水印或较大区域请改用全画面识别。");
        return rect;
    }

    internal static void ValidateInput(VideoInfo info, WatermarkConfig configuration)
    {
        if (!configuration.Ready) throw new IOException("去水印服务正在准备，暂时不能提交付费处理。");
        // Multiplier must equal the exact string "1.5".
        if (!configuration.NoTrial || configuration.Multiplier != "1.5" || configuration.MaxBytes <= 0 || configuration.MaxDurationMs <= 0) throw new IOException("服务计费配置未通过检查，本次不会提交处理。");
        // Duration is in seconds while the limit is in milliseconds, hence the factor of 1000.
        if (info.Kind != MediaKind.Video || !string.Equals(Path.GetExtension(info.Path), ".mp4", StringComparison.OrdinalIgnoreCase) || !double.IsFinite(info.Duration) || info.Duration <= 0 || info.Duration * 1000 > configuration.MaxDurationMs || info.Bytes <= 0 || info.Bytes > configuration.MaxBytes)
            throw new IOException($"请选择不超过 {configuration.MaxBytes / 1024.0 / 1024:0.#} MB、{configuration.MaxDurationMs / 60000.0:0.#} 分钟的 MP4 视频。可先使用转码工具调整。");
    }

    internal static void ValidateResult(VideoInfo source, VideoInfo result)
    {
        // The duration tolerance is the larger of 0.35 s or two frames, and Fps is floored at 1 to
        // avoid dividing by zero. At 4 fps it is 0.5 s; at 30 fps it is 0.35 s.
        if (result.Kind != MediaKind.Video || result.Bytes <= 0 || result.Width != source.Width || result.Height != source.Height || !double.IsFinite(result.DisplayAspect) || Math.Abs(result.DisplayAspect - source.DisplayAspect) > 0.01 || !double.IsFinite(result.Duration) || Math.Abs(result.Duration - source.Duration) > Math.Max(0.35, 2.0 / Math.Max(1, source.Fps)))
            throw new IOException("处理结果的画面尺寸、比例或时长不符合原片，本次没有应用，原片保留。");
    }

    internal static void ValidateJobInput(WatermarkJob job, VideoInfo source, string hash)
    {
        // The job stores duration in milliseconds, so it is converted to seconds before
        // comparison.
        if (hash.Length != 64 || !string.Equals(job.InputHash, hash, StringComparison.OrdinalIgnoreCase) || job.InputWidth != source.Width || job.InputHeight != source.Height || Math.Abs(job.InputDurationMs / 1000.0 - source.Duration) > 0.35)
            throw new IOException("服务器任务对应的原视频与当前文件不一致，请找到正确原文件后再恢复。不会把其他视频的结果应用到当前工程。");
    }

    internal static async Task<string> RestoreAudioAsync(string source, string downloaded, string output, CancellationToken token)
    {
        var engine = new Transcoder();
        var original = await engine.ProbeAsync(source, token);
        var restored = await engine.ProbeAsync(downloaded, token);
        // Rejecting a mismatched download here avoids running ffmpeg on it.
        ValidateResult(original, restored);
        var temporary = output + ".partial.mp4";
        try
        {
            // Takes the first video stream from the download, and any audio ("?" makes it
            // optional) plus metadata from the source, copying streams without re-encoding.
            await ProcessRunner.RunAsync(engine.Ffmpeg, new[] { "-v", "error", "-nostdin", "-y", "-i", downloaded, "-i", source, "-map", "0:v:0", "-map", "1:a?", "-map_metadata", "1", "-c:v", "copy", "-c:a", "copy", "-movflags", "+faststart", temporary }, Path.GetDirectoryName(output)!, token);
            var check = await engine.ProbeAsync(temporary, token);
            ValidateResult(original, check);
            if (check.AudioTracks != original.AudioTracks) throw new IOException("原声音没有完整保留，结果未应用。");
            // This is the last cancellation point, so a cancelled call never replaces output.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, output, true);
            return output;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
