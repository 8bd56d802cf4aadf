/*
 * Builds, caches and draws a coarse loudness envelope of a video's first audio track.
 * AudioWaveform.ReadAsync has ffmpeg decode that track to mono 32-bit floats at 1000 Hz and keeps
 * the loudest sample of each 50-sample block, giving 20 peaks per second. The result is saved as
 * JSON under a key built from the path and stamp. AudioPeaks.Validate checks any cached or fresh
 * result against the current VideoInfo, and Peak returns the loudest value over a time span.
 * TimelineWaveform calls Peak once per 3-pixel column and draws only the columns visible in its
 * enclosing ScrollViewer.
 */
#pragma warning disable CS8669
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed record AudioPeaks(string Stamp, double Duration, int Rate, float[] Peaks)
{
    internal void Validate(VideoInfo info)
    {
        // The stamp and duration must match exactly and the rate must be 20. Every value must lie
        // in 0..1. The length must be at most 145,000 and at least floor(duration×20)−2, so a 10 s
        // clip needs at least 198 peaks.
        if (Stamp != info.Stamp || Duration != info.Duration || Rate != 20 || Peaks.Length > 145_000 || Peaks.Any(p => !float.IsFinite(p) || p < 0 || p > 1) || Peaks.Length < Math.Floor(Duration * Rate) - 2)
            throw new IOException("声音波形需要重新准备。");
    }

    internal double Peak(double start, double end)
    {
        // The span may be given in either order. For 1.02 s to 1.11 s, first is floor(20.4)=20 and
        // last is ceil(22.2)=23, so indices 20 to 22 are scanned. A span outside the data returns
        // 0.
        int first = Math.Clamp((int)Math.Floor(Math.Min(start, end) * Rate), 0, Peaks.Length);
        int last = Math.Clamp((int)Math.Ceiling(Math.Max(start, end) * Rate), first, Peaks.Length);
        float value = 0;
        for (int index = first; index < last; index++) value = Math.Max(value, Peaks[index]);
        return value;
    }
}

internal static class AudioWaveform
{
    /// <summary>
    /// This one gate serializes every waveform preparation, so only one decode and cache write runs
    /// at a time, even for different files.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);

    internal static string Key(VideoInfo info) => CreatorProduction.Key((info.Path, info.Stamp, 1));

    internal static async Task<AudioPeaks> ReadAsync(VideoInfo info, CancellationToken token)
    {
        if (info.AudioTracks == 0 || info.Duration > 7200) throw new IOException("请选择两小时以内带声音的素材。");
        await Gate.WaitAsync(token);
        try
        {
            string root = Path.Combine(StudioStorage.Root, "波形");
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, Key(info) + ".json");
            // Cache files of 5,000,000 bytes or more are ignored. An unreadable or invalid cache
            // falls through to a fresh decode instead of failing.
            if (File.Exists(path) && new FileInfo(path).Length < 5_000_000)
                try
                {
                    var cached = JsonSerializer.Deserialize<AudioPeaks>(await File.ReadAllTextAsync(path, token), JsonStore.Options);
                    cached?.Validate(info);
                    if (cached is not null) return cached;
                }
                catch (Exception exception) when (exception is IOException or JsonException)
                {
                    Trace.TraceWarning("波形缓存未复用：{0}", exception.Message);
                }
            var engine = new Transcoder();
            // The file is probed again and must equal info, so a source changed since import is
            // rejected before decoding.
            if (await engine.ProbeAsync(info.Path, token) != info) throw new IOException("素材已改变，请重新导入。");
            var start = new ProcessStartInfo(engine.Ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // ffmpeg reads only the first audio stream and fills timing gaps from zero. It writes
            // raw little-endian floats to standard output.
            foreach (string value in new[] { "-v", "error", "-nostdin", "-threads", "2", "-i", info.Path, "-map", "0:a:0", "-vn", "-sn", "-af", "aresample=async=1:first_pts=0", "-ac", "1", "-ar", "1000", "-c:a", "pcm_f32le", "-f", "f32le", "pipe:1" }) start.ArgumentList.Add(value);
            using var process = Process.Start(start) ?? throw new IOException("声音波形准备未启动。");
            using var cancellation = token.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(true); }
                catch (InvalidOperationException) { }
            });
            // Standard error is drained concurrently so ffmpeg cannot stall on a full pipe.
            var errorTask = process.StandardError.ReadToEndAsync(token);
            byte[] buffer = new byte[200];
            List<float> peaks = [];
            try
            {
                int read, count;
                do
                {
                    count = 0;
                    while (count < buffer.Length && (read = await process.StandardOutput.BaseStream.ReadAsync(buffer.AsMemory(count, buffer.Length - count), token)) > 0) count += read;
                    if (count == 0) break;
                    float value = 0;
                    for (int index = 0; index + 4 <= count; index += 4)
                    {
                        float sample = BitConverter.ToSingle(buffer, index);
                        if (!float.IsFinite(sample)) throw new IOException("声音数据无法读取。");
                        // Samples are taken as absolute values and clamped to 1. Any non-finite
                        // sample aborts the whole read.
                        value = Math.Max(value, Math.Min(1, Math.Abs(sample)));
                    }
                    peaks.Add(value);
                    if (peaks.Count > 145_000) throw new IOException("声音波形超过可用范围。");
                } while (count == buffer.Length);
                await process.WaitForExitAsync(token);
            }
            finally
            {
                // This kills ffmpeg if an exception, such as exceeding the peak limit, leaves it
                // running.
                try { if (!process.HasExited) process.Kill(true); }
                catch (InvalidOperationException) { }
            }
            string error = await errorTask;
            if (process.ExitCode != 0) { Trace.TraceWarning("波形准备失败：{0}", error); throw new IOException("声音波形暂未准备好，可稍后重试。"); }
            while (peaks.Count < Math.Ceiling(info.Duration * 20)) peaks.Add(0);
            var result = new AudioPeaks(info.Stamp, info.Duration, 20, [.. peaks]);
            result.Validate(info);
            await JsonStore.SaveAsync(path, result, token);
            return result;
        }
        finally { Gate.Release(); }
    }
}

internal sealed class TimelineWaveform : FrameworkElement
{
    private readonly AudioPeaks peaks;
    private readonly CompositionClip clip;
    private readonly bool quiet;
    private System.Windows.Controls.ScrollViewer? scroll;

    internal TimelineWaveform(AudioPeaks data, CompositionClip source, bool muted, bool audioOnly)
    {
        peaks = data; clip = source; quiet = muted; IsHitTestVisible = false; ClipToBounds = true; Height = audioOnly ? 27 : 13; VerticalAlignment = VerticalAlignment.Bottom; Margin = new(0, 0, 0, 3);
        Loaded += (_, _) =>
        {
            DependencyObject? node = this;
            // The nearest ScrollViewer ancestor lets rendering follow scrolling. The handler is
            // removed on Unloaded.
            while (node is not null && node is not System.Windows.Controls.ScrollViewer)
                node = System.Windows.Media.VisualTreeHelper.GetParent(node);
            scroll = node as System.Windows.Controls.ScrollViewer;
            if (scroll is not null) scroll.ScrollChanged += ScrollChanged;
            InvalidateVisual();
        };
        Unloaded += (_, _) => { if (scroll is not null) scroll.ScrollChanged -= ScrollChanged; scroll = null; };
    }

    private void ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext drawing)
    {
        // Maps a pixel to source seconds. With width 300, Start 10, End 16 and Duration 6, pixel
        // 50 gives 11 s, or 15 s when the clip is reversed.
        double Time(double pixel) => clip.Reversed ? clip.End - (pixel / ActualWidth * clip.Duration) : clip.Start + (pixel / ActualWidth * clip.Duration);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        double left = 0, right = ActualWidth;
        if (scroll is not null)
        {
            // This is the clip's offset inside the viewer. With offset −120 and a 400-pixel
            // viewport, only pixels 117 to 523 are drawn.
            double viewport = TransformToAncestor(scroll).Transform(new Point()).X;
            left = Math.Max(0, -viewport - 3); right = Math.Min(ActualWidth, scroll.ViewportWidth - viewport + 3);
        }
        var brush = new SolidColorBrush(quiet ? Color.FromRgb(94, 117, 116) : Color.FromRgb(103, 228, 218)); brush.Freeze();
        double middle = ActualHeight / 2;
        for (double x = Math.Floor(left / 3) * 3; x < right; x += 3)
        {
            // The square root lifts quiet passages. A peak of 0.25 at height 27 gives value 6.4125
            // and a 12.825-pixel bar, and every bar is at least 1 pixel tall.
            double value = Math.Sqrt(peaks.Peak(Time(x), Time(Math.Min(ActualWidth, x + 3)))) * middle * .95, height = Math.Max(1, value * 2);
            drawing.DrawRoundedRectangle(brush, null, new(x, middle - Math.Max(.5, value), 1.8, height), .7, .7);
        }
    }
}

internal sealed record CropTarget(string Name, VideoInfo Info, List<ClipRange> Ranges);

internal sealed record CropPreview(string Name, string Before, string After, string Detail);
