/*
 * Describes probed media, the user's transcode choices, the size, frame rate and bitrate planned
 * from them, and jobs grouped into a batch saved as JSON. TranscodePlan.Create validates the
 * options, derives the canvas from a short side and an aspect ratio, picks rate and bitrate, and
 * refuses plans with fewer than two changed parameters. LoadAsync reads a saved batch, checks its
 * structure and output paths, then rebuilds each job's plan from the stored options and requires
 * it to equal the saved one.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace VideoWorkbench;

public sealed record VideoInfo(string Path, int Width, int Height, double DisplayAspect, double Fps,
    long Bitrate, bool EstimatedBitrate, string Codec, double Duration, int AudioTracks,
    long Bytes, long ModifiedTicks, bool Interlaced, bool Hdr)
{
    public MediaKind Kind { get; init; }
    /// <summary>
    /// Joins byte count and modification ticks, so a change in either yields a different stamp.
    /// </summary>
    public string Stamp => $"{Bytes}|{ModifiedTicks}";
    public string SizeLabel => Kind == MediaKind.Audio ? "音频素材" : $"{Width} × {Height}";
    /// <summary>
    /// A known bitrate of 8_500_000 shows as "8.5 Mbps", with the 约 prefix when it was only
    /// estimated.
    /// </summary>
    public string RateLabel => Kind == MediaKind.Image
        ? "图片 · 默认5秒，可调整"
        : Kind == MediaKind.Audio
            ? $"{Codec} · {AudioTracks} 条音轨"
            : $"{Fps:0.###} 帧 · {(Bitrate > 0 ? (EstimatedBitrate ? "约 " : "") + (Bitrate / 1_000_000.0).ToString("0.##", CultureInfo.InvariantCulture) + " Mbps" : "码率未知")}";
}

public sealed class TranscodeOptions
{
    public string AspectRatio { get; set; } = "source";
    public int ShortSide { get; set; }
    public string FrameRate { get; set; } = "auto";
    public int BitrateMbps { get; set; }
    public bool HighQuality { get; set; }
    public bool SafeAreas { get; set; }
    public string Platform { get; set; } = "";
    public string Output { get; set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "短剧剪辑助手");

    /// <summary>
    /// Every property is a value type or a string, so the shallow copy shares nothing mutable.
    /// </summary>
    public TranscodeOptions Clone() => (TranscodeOptions)MemberwiseClone();

    /// <summary>
    /// ShortSide 0, BitrateMbps 0 and FrameRate "auto" are the automatic choices that
    /// TranscodePlan.Create resolves; any value outside the listed sets is rejected.
    /// </summary>
    public void Validate()
    {
        if (!CanvasRatios.Values.Contains(AspectRatio)) throw new ArgumentException("请选择支持的画幅比例。");
        if (!PlatformPresets.All.Any(p => p.Id == Platform)) throw new ArgumentException("请选择有效的发布预设。");
        if (!(ShortSide is 0 or 1080 or 1088 or 1440) ||
            !(FrameRate is "auto" or "25" or "30000/1001" or "30") ||
            !(BitrateMbps is 0 or 6 or 8 or 10))
            throw new ArgumentException("请选择列表中的转码参数。");
        if (string.IsNullOrWhiteSpace(Output)) throw new ArgumentException("请选择成品保存文件夹。");
    }
}

/// <summary>
/// As a record, two plans compare equal when all five values match, which LoadAsync uses to detect
/// a changed plan.
/// </summary>
public sealed record TranscodePlan(int Width, int Height, string Rate, int BitrateMbps, int ChangedParameters)
{
    public double Fps => Transcoder.Rate(Rate);
    public string Label => $"{Width} × {Height} · {Fps:0.###} 帧 · {BitrateMbps} Mbps";

    public static TranscodePlan Create(VideoInfo source, TranscodeOptions options)
    {
        options.Validate();
        if (source.Hdr) throw new ArgumentException("该素材为 HDR。本阶段只处理 SDR 视频，请先准备 SDR 版本，避免转码后颜色失真。");
        // Automatic short side: 3840 × 2160 has short side ≥ 1440, so it gets 1080; 1920 × 1080
        // meets neither limit, so it gets 1088.
        int shortSide = options.ShortSide == 0
            ? Math.Min(source.Width, source.Height) >= 1440 || Math.Max(source.Width, source.Height) >= 2000 ? 1080 : 1088
            : options.ShortSide;
        double aspect = CanvasRatios.Aspect(options.AspectRatio, source.DisplayAspect);
        // For landscape or square aspect the short side is the height and the width is scaled; for
        // portrait it is the width and the height is scaled. 16:9 at 1088 gives width Even(1934.2)
        // = 1934.
        int Make(int side, out int orSide)
        {
            if (aspect >= 1)
            {
                orSide = side;
                return Even(side * aspect);
            }
            orSide = Even(side / aspect);
            return side;
        }
        int width = Make(shortSide, out int height);
        // When automatic sizing lands exactly on the source size, the other of 1080 and 1088 is
        // tried so the resolution still changes.
        if (width == source.Width && height == source.Height && options.ShortSide == 0)
        {
            shortSide = shortSide == 1080 ? 1088 : 1080;
            width = Make(shortSide, out height);
        }
        // An explicit short side that reproduces the source size is rejected rather than adjusted.
        if (width == source.Width && height == source.Height)
            throw new ArgumentException("目标分辨率与原片相同，请选“自动调整”或其他尺寸。");
        if (Math.Min(width, height) < 128 || Math.Max(width, height) > 8192)
            throw new ArgumentException("素材画幅比例超出本阶段支持范围。");
        // Automatic rate: 50 fps or more becomes "30", about 30 or about 25 becomes "30000/1001",
        // anything else becomes "25", so 24 fps and 29.97 fps both become "25".
        string rate = options.FrameRate == "auto"
            ? source.Fps >= 50 ? "30" : Math.Abs(source.Fps - 30) < .01 ? "30000/1001" :
                Math.Abs(source.Fps - 25) < .01 ? "30000/1001" : "25"
            : options.FrameRate;
        // Automatic bitrate is 10 Mbps when the known source bitrate is close to 6 Mbps, otherwise
        // 6. A 6.2 Mbps source differs by 200 kbps, under its 310 kbps tolerance, so it gets 10.
        int bitrate = options.BitrateMbps == 0
            ? !BitrateDifferent(source.Bitrate, 6_000_000) && source.Bitrate > 0 ? 10 : 6 : options.BitrateMbps;
        if (options.HighQuality && bitrate < 8) bitrate = 10;
        // Resolution always counts as one change; frame rate adds one when it moves by more than
        // 0.005 fps, and bitrate adds one only when the source bitrate was measured and differs by
        // the tolerance.
        int parameters = 1 + (Math.Abs(source.Fps - Transcoder.Rate(rate)) > .005 ? 1 : 0) +
                         (!source.EstimatedBitrate && BitrateDifferent(source.Bitrate, bitrate * 1_000_000L) ? 1 : 0);
        if (parameters < 2) throw new ArgumentException("无法确认至少两项变化：请将帧率设为“自动调整”，或选择与原片不同的帧率、码率。");
        return new TranscodePlan(width, height, rate, bitrate, parameters);
    }

    /// <summary>
    /// Rounds to the nearest even integer, halves away from zero: 1933 gives 966.5, then 967, then
    /// 1934.
    /// </summary>
    internal static int Even(double value) => (int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2;

    /// <summary>
    /// Both rates must be positive; the gap must exceed 5% of the original, with 128 kbps as the
    /// floor, so a 2 Mbps source needs more than 128 kbps rather than 100 kbps.
    /// </summary>
    public static bool BitrateDifferent(long before, long after) =>
        before > 0 && after > 0 && Math.Abs((double)before - after) > Math.Max(128_000, before * .05);
}

public sealed class TranscodeJob
{
    public string Source { get; set; } = "";
    public string OriginalSource { get; set; } = "";
    public string? DisplayName { get; set; }
    public VideoInfo? Info { get; set; }
    public TranscodePlan? Plan { get; set; }
    public string Status { get; set; } = "等待分析";
    public string Error { get; set; } = "";
    public string Output { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore] public bool InTrack { get; set; }
    public CompositionProject? Composition { get; set; }
    public List<ClipRange>? Clips { get; set; }
    public List<TrackSegment>? Segments { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public ImageSource? Thumbnail { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public ImageSource? Filmstrip { get; set; }
    /// <summary>
    /// Without probe info it shows 读取失败 once the status is 无法读取, and 读取中 otherwise.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string DurationLabel =>
        Info is null ? Status == "无法读取" ? "读取失败" : "读取中" : TimeSpan.FromSeconds(Info.Duration).ToString(@"hh\:mm\:ss");
    /// <summary>
    /// A set DisplayName takes the place of the source file name.
    /// </summary>
    public string File => DisplayName ?? Path.GetFileName(Source);
    [System.Text.Json.Serialization.JsonIgnore] public string Name => File;
    /// <summary>Stops the job's own background work (probing, thumbnails) when it leaves the list.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public CancellationTokenSource Cancel { get; } = new();
    public string Original => Info is null ? "尚未读取" :
        $"{Info.SizeLabel} · {Info.RateLabel} · {Info.Codec.ToUpperInvariant()}";
    /// <summary>
    /// Falls back to the error text when no plan exists.
    /// </summary>
    public string Target => Plan?.Label ?? Error;
}

public sealed class TranscodeBatch
{
    public int Version { get; set; } = 2;
    public bool VariantBatch { get; set; }
    internal bool HighQualityRequired() => Options.HighQuality;
    public TranscodeOptions Options { get; set; } = new();
    public List<TranscodeJob> Jobs { get; set; } = new();

    public static string StateDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1");
    public static string RecentFile => Path.Combine(StateDirectory, "最近转码任务.txt");

    public static async Task<TranscodeBatch> LoadAsync(string path, CancellationToken token)
    {
        var batch = JsonSerializer.Deserialize<TranscodeBatch>(await File.ReadAllTextAsync(path, token), JsonStore.Options);
        // A batch must be version 2 and hold 1 to 500 jobs.
        if (batch is null || batch.Version != 2 || batch.Options is null || batch.Jobs is null ||
            batch.Jobs.Count is < 1 or > 500)
            throw new IOException("请选择 V2 的“转码任务.json”。");
        // Variant batches allow up to 12 jobs, each with a composition and no segments or clip
        // list; other batches may hold a track or composition job only as their single job.
        if (batch.VariantBatch)
        {
            if (batch.Jobs.Count > 12 || batch.Jobs.Any(j => j?.Composition is null || j.Segments is not null || j.Clips is not null))
                throw new IOException("编排变体任务需包含1至12个独立多轨道成品。");
        }
        else if (batch.Jobs.Any(j => j?.Segments is not null || j?.Composition is not null) && batch.Jobs.Count != 1)
            throw new IOException("轨道任务只能包含一个合成成品。");
        batch.Options.Validate();
        // Outputs must sit in the same folder as the task file itself.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var outputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (TranscodeJob job in batch.Jobs)
        {
            if (job is null || job.Info is null || job.Plan is null || string.IsNullOrWhiteSpace(job.Source) || string.IsNullOrWhiteSpace(job.Output)) throw new IOException("任务文件内容不完整。");
            string output = Path.GetFullPath(job.Output);
            // Each output must be an .mp4 in that folder, unique ignoring case, and never the
            // job's own source path.
            if (!string.Equals(Path.GetDirectoryName(output), folder, StringComparison.OrdinalIgnoreCase) ||
                !output.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || !outputs.Add(output) ||
                string.Equals(Path.GetFullPath(job.Source), output, StringComparison.OrdinalIgnoreCase))
                throw new IOException("任务的成品路径无效，不能覆盖源文件或其他作品。");
            ClipEditing.Validate(job);
            if (job.Composition is not null)
            {
                // The primary clip is the first non-audio clip, or the first clip when all are
                // audio; the job's Info and Source must match it.
                var primery = job.Composition.Clips.FirstOrDefault(c => c.Info.Kind != MediaKind.Audio) ??
                              job.Composition.Clips.First();
                if (job.Segments is not null || job.Clips is not null || job.Info != primery.Info || job.Source != primery.Source)
                    throw new IOException("多轨道任务素材与合成项目不一致。");
            }
            // Create may itself throw ArgumentException; otherwise the rebuilt plan must equal the
            // saved record in every field.
            if (job.Plan != TranscodePlan.Create(job.Info, batch.Options))
                throw new IOException("任务参数与保存的方案不一致，请建立新批次。");
            // An existing output is marked for checking; a missing one for continuing.
            job.Status = File.Exists(job.Output) ? "待校验" : "待继续";
        }
        return batch;
    }
}
