/*
 * Checks whether a source video needs its rotation or pixel shape normalised and, if it does,
 * makes an upright local copy with square pixels. ffprobe supplies the coded size and rotation,
 * and the transcoder probe supplies the size and aspect to compare against. A receipt in a folder
 * keyed by the original's hash records a finished copy, so later runs reuse it only after its hash
 * matches again. Otherwise ffmpeg encodes to a temporary file, which is checked and then moved
 * into place; the receipt is saved last.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class WatermarkRemovalNormalization
{
    /// <summary>
    /// Width and height are the stored (coded) pixel size; Rotation is in degrees.
    /// </summary>
    internal sealed record Geometry(int CodedWidth, int CodedHeight, double Rotation);

    internal static async Task<Geometry> GeometryAsync(string path, CancellationToken token)
    {
        using var document = JsonDocument.Parse(await ProcessRunner.RunAsync(
            ProcessRunner.Locate("ffprobe"),
            new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height:stream_side_data=rotation:stream_tags=rotate", "-of", "json", path },
            token: token));
        // Because only stream v:0 is selected, the count is 0 or 1, so the check below rejects
        // input with no video stream.
        var streams = document.RootElement.GetProperty("streams").EnumerateArray().ToArray();
        if (streams.Length != 1) throw new IOException("视频没有唯一的主画面，请先用转码工具整理。");
        var stream = streams[0];
        var rotation = 0.0;
        // Side-data rotation is used first; the rotate tag is read only when side data is missing
        // or gives 0.
        if (stream.TryGetProperty("side_data_list", out var sideData))
            foreach (var entry in sideData.EnumerateArray())
                if (entry.TryGetProperty("rotation", out var value))
                {
                    rotation = Number(value);
                    break;
                }
        if (rotation == 0 && stream.TryGetProperty("tags", out var tags) && tags.TryGetProperty("rotate", out var rotate)) rotation = Number(rotate);
        // The invariant-culture float parse in Number accepts strings such as "NaN" or "Infinity",
        // so non-finite values are rejected here.
        if (!double.IsFinite(rotation)) throw new IOException("视频旋转方向无效，请先用转码工具整理。");
        return new(stream.GetProperty("width").GetInt32(), stream.GetProperty("height").GetInt32(), rotation);
    }

    /// <summary>
    /// Tag values arrive as JSON strings and side data as numbers; both are accepted, and any other
    /// kind throws.
    /// </summary>
    private static double Number(JsonElement value) => value.ValueKind == JsonValueKind.Number
        ? value.GetDouble()
        : value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new IOException("视频旋转信息无效。");

    internal sealed record Prepared(VideoInfo Info, bool Normalized);

    /// <summary>
    /// Phone recordings often store landscape pixels with a mobile rotate flag.
    /// This bounded CPU preparation turns them into upright coded pixels while
    /// preserving the original timing, sound, duration and file.  The copy is
    /// local only; cost and upload remain behind later explicit steps.
    /// </summary>
    internal static async Task<Prepared> PrepareAsync(string source, string originalHash, string folder, WatermarkConfig configuration, Action<string> progress, CancellationToken token)
    {
        var engine = new Transcoder();
        var original = await engine.ProbeAsync(source, token);
        WatermarkRemovalProduction.ValidateInput(original, configuration);
        var geometry = await GeometryAsync(source, token);
        // No copy is needed when the rotation is a multiple of 360 (for example 360 % 360 = 0) and
        // the coded size equals the probed size. A rotation of -90 gives |-90 % 360| = 90, so the
        // video is normalised.
        if (Math.Abs(geometry.Rotation % 360) < .01 && geometry.CodedWidth == original.Width && geometry.CodedHeight == original.Height) return new(original, false);
        // The folder key covers the original's hash, its size and its aspect, so a change to any
        // of these leads to a new folder.
        var identity = DubbingProject.Hash(JsonSerializer.Serialize(new { schema = 1, original = originalHash, original.Width, original.Height, aspect = original.DisplayAspect }, JsonStore.Options));
        var root = Path.Combine(folder, "素材准备", identity[..24]);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "手机视频规范副本.mp4");
        var receiptPath = Path.Combine(root, "完成记录.json");
        var receipt = await StudioStorage.ReadAsync(receiptPath, () => new Receipt());
        // A default Receipt has an empty PreparedHash. A non-empty one exists only after a
        // completed run, because the receipt is saved after the move.
        if (receipt.PreparedHash.Length > 0)
        {
            // A receipt that does not match, or a missing or altered copy, throws instead of
            // re-encoding.
            if (receipt.Version != 1 || !string.Equals(receipt.OriginalHash, originalHash, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) ||
                !string.Equals(await ProjectTransport.HashAsync(path, token), receipt.PreparedHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("手机视频的准备副本发生变化，请找回任务中的原副本，避免重复提交处理。");
            var reused = await engine.ProbeAsync(path, token);
            WatermarkRemovalProduction.ValidateInput(reused, configuration);
            progress("复用手机视频的规范副本，原文件保留。");
            return new(reused, true);
        }
        progress("自动整理手机视频的旋转方向，使用 CPU 准备副本，尚未上传或收费。");
        // The name is unique within root. The finally block deletes the file if the move did not
        // happen.
        var temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".partial.mp4");
        try
        {
            // setsar=1 makes the coded frame's own aspect ratio equal the
            // probed display aspect.
            var height = (int)Math.Ceiling(original.Height / 2.0) * 2;
            var width = (int)(Math.Round(height * original.DisplayAspect / 2.0, MidpointRounding.AwayFromZero)) * 2;
            if (width is < 16 or > 4096 || height is < 16 or > 4096) throw new IOException("手机视频的显示尺寸超出处理范围，请先用转码工具调整。");
            // Only the first video stream and any audio streams are mapped, and audio is copied
            // unchanged. ffmpeg's default autorotation turns the frames upright before scaling,
            // and metadata is stripped with the rotate tag set to 0.
            await ProcessRunner.RunAsync(engine.Ffmpeg,
                new[] { "-v", "error", "-nostdin", "-y", "-i", source, "-map", "0:v:0", "-map", "0:a?", "-vf", $"scale={width}:{height},setsar=1",
                    "-c:v", "libx264", "-preset", "fast", "-crf", "18", "-pix_fmt", "yuv420p", "-threads", "2", "-c:a", "copy",
                    "-map_metadata", "-1", "-map_chapters", "-1", "-metadata:s:v:0", "rotate=0", "-movflags", "+faststart", temporary },
                root, token: token);
            var prepared = await engine.ProbeAsync(temporary, token);
            WatermarkRemovalProduction.ValidateInput(prepared, configuration);
            var preparedGeometry = await GeometryAsync(temporary, token);
            // Duration may differ by the larger of 0.35 s and two frames. At 30 fps that is 0.35
            // s, at 2 fps 1 s, and with an Fps of 0 the divisor becomes 1.
            if (prepared.Width != width || prepared.Height != height || Math.Abs(prepared.DisplayAspect - original.DisplayAspect) > .01 ||
                Math.Abs(prepared.Duration - original.Duration) > Math.Max(.35, 2.0 / Math.Max(1, original.Fps)) ||
                prepared.AudioTracks != original.AudioTracks || preparedGeometry.CodedWidth != prepared.Width || preparedGeometry.CodedHeight != prepared.Height || Math.Abs(preparedGeometry.Rotation % 360) > .01)
                throw new IOException("手机视频的准备副本没有完整保留方向、时长或声音，尚未提交收费处理。");
            // The source is hashed again after encoding, so a file changed during the run is not
            // recorded against the old hash.
            if (!string.Equals(await ProjectTransport.HashAsync(source, token), originalHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("准备期间原视频发生变化，尚未提交收费处理。");
            receipt.OriginalHash = originalHash;
            receipt.PreparedHash = await ProjectTransport.HashAsync(temporary, token);
            // A cancellation after this point cannot leave a moved copy without the receipt being
            // attempted.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
            // If this save fails, no receipt exists, and the next run re-encodes and overwrites
            // the copy.
            await JsonStore.SaveAsync(receiptPath, receipt, token);
            return new(await engine.ProbeAsync(path, token), true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Persists the original's identity so a restart cannot
    /// promote an arbitrary local file into billable/downloadable input.</summary>
    private sealed class Receipt
    {
        public string OriginalHash { get; set; } = "";
        public string PreparedHash { get; set; } = "";
        /// <summary>
        /// PrepareAsync rejects any receipt whose Version is not 1.
        /// </summary>
        public int Version { get; set; } = 1;
    }
}
