/*
 * Makes preview images and proxy videos for a media item by running ffmpeg through ProcessRunner.
 * The filmstrip and thumbnail readers run under MediaReadDeadline with 20 and 12 second limits.
 * Each reader writes a GUID-named temp file, loads it into a frozen bitmap and deletes the file in
 * its finally block. ProxyAsync instead keeps its output in a folder under a hashed name and
 * reuses it.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

internal static class MediaAssets
{
    internal static Task<BitmapSource> FilmstripAsync(VideoInfo info, CancellationToken token) => MediaReadDeadline.RunAsync(
        t => ReadFilmstripAsync(info, t), TimeSpan.FromSeconds(20), "时间轴画面暂未生成，请稍后重试。", token);

    private static async Task<BitmapSource> ReadFilmstripAsync(VideoInfo info, CancellationToken token)
    {
        // Non-video kinds reuse the thumbnail. Audio returns its waveform image unchanged, and any
        // other kind tiles its single frame eight times so the strip has the same layout as a
        // video strip.
        if (info.Kind != MediaKind.Video)
        {
            BitmapSource frame = await ThumbnailAsync(info, token);
            if (info.Kind == MediaKind.Audio) return frame;
            DrawingVisual visual = new();
            using (var draw = visual.RenderOpen()) for (int i = 0; i < 8; i++) draw.DrawImage(frame, new Rect(i * 96, 0, 96, 54));
            // Eight 96-pixel tiles make 768 pixels of width. At 96 DPI the Rect units above equal
            // pixels.
            RenderTargetBitmap target = new(768, 54, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            return target;
        }
        string file = Path.Combine(Path.GetTempPath(), "vw-strip-" + Guid.NewGuid().ToString("N") + ".jpg");
        try
        {
            List<string> args = ["-hide_banner", "-nostdin", "-v", "error", "-y", "-filter_complex_threads", "2"];
            var filter = new List<string>();
            for (int i = 0; i < 8; i++)
            {
                // Input i is seeked to Duration*i/8. For an 80 second clip that gives 0, 10, …,
                // 70, so the last tile lands at seven eighths rather than at the end. Invariant
                // culture keeps the dot decimal separator that ffmpeg expects.
                args.AddRange(["-threads", "1", "-ss", (info.Duration * i / 8).ToString("0.########", CultureInfo.InvariantCulture), "-i", info.Path]);
                // Each frame is shrunk to fit 96x54 with its aspect kept, then padded and centred
                // so all eight inputs to hstack have equal size.
                filter.Add($"[{i}:V:0]scale=96:54:force_original_aspect_ratio=decrease,pad=96:54:(ow-iw)/2:(oh-ih)/2,setsar=1[v{i}]");
            }
            filter.Add(string.Concat(Enumerable.Range(0, 8).Select(i => $"[v{i}]")) + "hstack=inputs=8[out]");
            args.AddRange(["-filter_complex", string.Join(';', filter), "-map", "[out]", "-frames:v", "1", "-q:v", "3",
                "-threads", "2", "-update", "1", file]);
            await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), args, null, token);
            // Catches a cancellation that arrives after ffmpeg has finished, before the image is
            // loaded.
            token.ThrowIfCancellationRequested();
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the finally block can delete it while
            // the frozen image stays usable.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(file);
            image.EndInit();
            image.Freeze();
            return image;
        }
        finally { if (File.Exists(file)) File.Delete(file); }
    }

    internal static Task<BitmapSource> ThumbnailAsync(VideoInfo info, CancellationToken token) => MediaReadDeadline.RunAsync(
        t => ReadThumbnailAsync(info, t), TimeSpan.FromSeconds(12), "缩略图读取超时，素材仍可编辑和播放。", token);

    private static async Task<BitmapSource> ReadThumbnailAsync(VideoInfo info, CancellationToken token)
    {
        string file = Path.Combine(Path.GetTempPath(), "vw-frame-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            // Width is 360 times the aspect, capped at 640, kept even and at least 2, and height
            // follows from the width. At 16:9 this gives 640x360, and at 4:3 it gives 480x360.
            int width = Math.Max(2, Math.Min(640, (int)(360 * info.DisplayAspect)) / 2 * 2);
            int height = Math.Max(2, (int)(width / info.DisplayAspect) / 2 * 2);
            // Audio gets a mono waveform of its first 20 seconds at 768x128. Other kinds take one
            // frame: images at 0, videos at min(0.1, Duration/4), so a 0.2 second clip is read at
            // 0.05.
            if (info.Kind == MediaKind.Audio)
                await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), ["-v", "error", "-nostdin", "-y", "-threads", "2", "-t", "20", "-i", info.Path,
                    "-filter_complex_threads", "2", "-filter_complex", "[0:a:0]aformat=channel_layouts=mono,showwavespic=s=768x128:colors=0x42D7CE[v]", "-map", "[v]", "-frames:v", "1",
                    "-threads", "2", "-update", "1", file], null, token);
            else
                await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), ["-hide_banner", "-nostdin", "-v", "error", "-y",
                    "-threads", "2", "-ss", (info.Kind == MediaKind.Image ? 0 : Math.Min(.1, info.Duration / 4)).ToString(CultureInfo.InvariantCulture), "-i", info.Path, "-map", "0:V:0", "-frames:v", "1",
                    "-vf", $"scale={width}:{height},setsar=1", "-filter_threads", "2", "-threads", "2", "-update", "1", file], null, token);
            token.ThrowIfCancellationRequested();
            BitmapImage image = new();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(file);
            image.EndInit();
            image.Freeze();
            return image;
        }
        finally { if (File.Exists(file)) File.Delete(file); }
    }

    internal static async Task<string> ProxyAsync(VideoInfo info, int quality, string folder, CancellationToken token)
    {
        // Audio is never proxied, and quality 0 returns the original video. Images are still
        // converted, because a still has to become a looping video.
        if (info.Kind == MediaKind.Audio || (quality == 0 && info.Kind != MediaKind.Image)) return info.Path;
        Directory.CreateDirectory(folder);
        // The key mixes the path, Stamp and quality, so a change in any of them gives a new file
        // name. An existing file is returned at once.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.Path + info.Stamp + quality)));
        string output = Path.Combine(folder, key + ".mp4");
        if (File.Exists(output)) return output;
        // Encoding goes to a unique temp name and is moved into place only after success, so a
        // partial file never sits at the output path. The finally block removes the temp file
        // after a failure or cancellation.
        string temp = output + "." + Guid.NewGuid().ToString("N") + ".mp4";
        try
        {
            // The short side is capped at the source's short side, so video is never upscaled. For
            // example, 1920x1080 at quality 720 gives small 720, width 1280 and height 720.
            // Portrait sources use small directly as their width.
            int small = Math.Min(quality == 0 ? Math.Min(info.Width, info.Height) : quality, Math.Min(info.Width, info.Height));
            int width = Math.Max(2, (int)Math.Round((info.DisplayAspect >= 1 ? small * info.DisplayAspect : small) / 2.0) * 2);
            int height = Math.Max(2, (int)Math.Round(width / info.DisplayAspect / 2.0) * 2);
            List<string> args = ["-hide_banner", "-nostdin", "-v", "error", "-y", "-filter_threads", "2"];
            // A still image is looped at 30 fps, and -t below cuts it to Duration.
            if (info.Kind == MediaKind.Image) args.AddRange(["-loop", "1", "-framerate", "30"]);
            args.AddRange(["-i", info.Path, "-map", "0:V:0", "-map", "0:a?", "-t", info.Duration.ToString(CultureInfo.InvariantCulture),
                "-sn", "-dn", "-vf", $"scale={width}:{height},setsar=1", "-c:v", "libx264", "-preset", "ultrafast", "-crf", "25", "-pix_fmt", "yuv420p",
                "-c:a", "aac", "-b:a", "128k", "-threads", "2", "-map_metadata", "-1", "-map_chapters", "-1", "-movflags", "+faststart", temp]);
            await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), args, null, token);
            token.ThrowIfCancellationRequested();
            File.Move(temp, output, true);
            return output;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
