/*
 * Converts HDR, HEVC, AV1 or VP9 video into an H.264/AAC MP4 tagged BT.709 and caches it under
 * StudioStorage.Root, keyed by source path and stamp. A per-path semaphore makes concurrent
 * requests for one source wait; a later caller then finds the cached file.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace VideoWorkbench;

internal static class PhoneCompatibility
{
    /// <summary>
    /// Holds one gate per source path, created on first use and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();

    internal static bool NeedsPreparation(VideoInfo info)
        => info.Kind == MediaKind.Video &&
            (info.Hdr || info.Codec is "hevc" or "av1" or "vp9");

    internal static string PathFor(VideoInfo info)
        => Path.Combine(StudioStorage.Root, "phone-media", CreatorProduction.Key(new { Version = 1, info.Path, info.Stamp }),
            Path.GetFileNameWithoutExtension(info.Path) + ".mp4");

    internal static async Task<VideoInfo> PrepareAsync(VideoInfo source, Action<string> progress,
        CancellationToken token, bool force = false)
    {
        var gate = Gates.GetOrAdd(source.Path, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(token);
        try
        {
            var target = PathFor(source);
            if (!force && File.Exists(target))
                return await new Transcoder().ProbeAsync(target, token);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // ffmpeg writes to this side file, which is moved into place only after success, so
            // the File.Exists check never accepts a half-written file. Leftovers from an earlier
            // run are deleted first.
            var temporary = target + ".working.mp4";
            File.Delete(temporary);
            await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-y", "-hide_banner", "-v", "error",
                "-i", source.Path, "-map", "0:v:0", "-map", "0:a?",
                "-c:v:0", "libx264", "-preset", "veryfast", "-crf", "20",
                "-pix_fmt", "yuv420p", "-color_primaries", "bt709", "-color_trc", "bt709",
                "-colorspace", "bt709", "-color_range", "tv",
                "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", "-progress", "pipe:1",
                temporary], null, token, line =>
            {
                // The prefix out_time_us= is 12 characters long. For example, 5,000,000 µs of a
                // 10-second source reports 50%, and the value is capped at 99.
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
                    double.TryParse(line.AsSpan(12), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    progress($"准备手机素材 · {Math.Clamp(value / 1_000_000 / source.Duration * 100, 0, 99):0}%");
            });
            File.Move(temporary, target, true);
            var prepared = await new Transcoder().ProbeAsync(target, token);
            progress("手机素材已准备");
            return prepared;
        }
        finally
        {
            gate.Release();
        }
    }
}
