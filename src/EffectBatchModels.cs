/*
 * Holds the settings for a batch effects job and checks them: the source videos, how each video is
 * split and trimmed, the effect style, and the output format. EffectBatchOptions owns one
 * EffectBatchStyle and one EffectBatchOutput, and the style owns a pixel blend plus lists of
 * overlays and watermarks. Each Validate throws ArgumentException with a user-facing message and
 * calls the Validate of each part it owns. Clone copies a whole job through a JSON round trip.
 * Fingerprint hashes the job so that equal settings and unchanged image watermark files give the
 * same value.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

internal sealed class EffectPixelBlend
{
    public string Mode { get; set; } = "无";
    public double Strength { get; set; } = 0.15;
    public VideoInfo? Source { get; set; }
    /// <summary>
    /// Strength must be finite and between 0 and 1. The two blend modes other than the first two
    /// need a source that is not audio, has a positive duration and is not HDR.
    /// </summary>
    internal void Validate()
    {
        if (Mode is not ("无" or "相邻帧" or "正片叠底" or "滤色")
            || !double.IsFinite(Strength) || Strength is < 0 or > 1
            || ((Mode == "正片叠底" || Mode == "滤色") && (Source is null || Source.Kind == MediaKind.Audio || Source.Duration <= 0 || Source.Hdr)))
            throw new ArgumentException("请选择有效的画面混合方式和0至100%的强度；正片叠底或滤色需要普通图片或视频，高亮度画面请先进行素材兼容处理。");
    }
}

internal sealed class EffectBatchOverlay
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public VideoInfo? Source { get; set; }
    public string Kind { get; set; } = "画中画";
    public double Width { get; set; } = .25;
    public double Height { get; set; } = .25;
    public double X { get; set; } = .95;
    public double Y { get; set; } = .95;
    public double Opacity { get; set; } = 1;
    public double Start { get; set; }
    public double End { get; set; }
    public bool Loop { get; set; } = true;
    public bool MixAudio { get; set; }
    public double Volume { get; set; } = .3;
    internal void Validate()
    {
        // The Id must not be empty, because the style-level check treats duplicate Ids as an
        // error. Each Kind other than the first accepts only one MediaKind of source, either image
        // or video.
        if (Id == Guid.Empty || Kind is not ("画中画" or "贴画" or "视频水印")
            || Source is null || Source.Kind == MediaKind.Audio || Source.Hdr
            || (Kind == "贴画" && Source.Kind != MediaKind.Image)
            || (Kind == "视频水印" && Source.Kind != MediaKind.Video))
            throw new ArgumentException("画中画需要普通图片或视频，贴画需要图片，视频水印需要视频；高亮度画面请先进行素材兼容处理。");
        // End of 0 is allowed and means the overlay lasts to the end of the segment. Otherwise End
        // must be after Start: Start 5 with End 5 fails, and Start 5 with End 8 passes. Size is
        // limited to 10% to 80% of the frame on each axis.
        if (new[] { Width, Height, X, Y, Opacity, Start, End, Volume }.Any(value => !double.IsFinite(value))
            || Width is < .1 or > .8 || Height is < .1 or > .8
            || X is < 0 or > 1 || Y is < 0 or > 1 || Opacity is < .05 or > 1
            || Start < 0 || End < 0 || (End > 0 && End <= Start) || End > 7200 || Volume is < 0 or > 2)
            throw new ArgumentException("请检查叠加画面的大小、位置、透明度和显示时间；结束时间为0表示到片段结尾。");
    }
}

internal sealed class EffectBatchStyle
{
    public FrameAdjustment Frame { get; set; } = new(1, false, 0, 0, 0, 0, 0);
    public ColorTreatment Color { get; set; } = new(0, 1, 1, 0);
    public VisualAnimation Animation { get; set; } = new(0, 0, 0, 0, 1, 1, 0, 0, true, 0, 0);
    public string Motion { get; set; } = "none";
    public double Speed { get; set; } = 1;
    public double OriginalVolume { get; set; } = 1;
    public bool Muted { get; set; }
    public VideoInfo? Music { get; set; }
    public double MusicVolume { get; set; } = .15;
    public bool Denoise { get; set; }
    public bool NormalizeAudio { get; set; }
    public int FrameStep { get; set; } = 1;
    public EffectPixelBlend PixelBlend { get; set; } = new();
    public List<EffectBatchOverlay> Overlays { get; set; } = [];
    public List<WatermarkOptions> Watermarks { get; set; } = [];
    public bool ExportCover { get; set; }
    public double CoverAt { get; set; } = .3;

    /// <summary>
    /// The JSON round trip copies the nested frame, color, animation, blend, overlay and watermark
    /// objects, so edits to the clone leave this style unchanged. A null result throws IOException.
    /// </summary>
    internal EffectBatchStyle Clone()
        => JsonSerializer.Deserialize<EffectBatchStyle>(
            JsonSerializer.Serialize(this, JsonStore.Options),
            JsonStore.Options)
        ?? throw new IOException("效果方案复制失败。");

    internal void Validate()
    {
        // The null checks come first so the sub-validators below are never called on a missing
        // part.
        if (Frame is null || Color is null || Animation is null || PixelBlend is null || Overlays is null || Watermarks is null) throw new ArgumentException("效果方案不完整，请重新选择。");
        Frame.Validate();
        Color.Validate();
        Animation.Validate(7200);
        PixelBlend.Validate();
        // Motion must be one of the names in WorkflowProduction.Motions. CoverAt is checked
        // against the same 7200 limit that Animation.Validate receives.
        if (!WorkflowProduction.Motions.Contains(Motion)
            || new[] { Speed, OriginalVolume, MusicVolume, CoverAt }.Any(value => !double.IsFinite(value))
            || Speed is < .25 or > 4 || OriginalVolume is < 0 or > 2
            || MusicVolume is < 0 or > 2 || CoverAt is < 0 or > 7200
            || FrameStep is < 1 or > 5)
            throw new ArgumentException("请检查速度、音量、动画和帧间隔；速度支持0.25至4倍。");
        if (Music is not null && (Music.Kind == MediaKind.Image || Music.AudioTracks < 1 || Music.Duration <= 0))
            throw new ArgumentException("背景音乐需要包含可用声音。");
        // Overlay Ids must be unique. Distinct().Count() falls below Count as soon as two overlays
        // share an Id.
        if (Overlays.Count > 4 || Overlays.Any(overlay => overlay is null)
            || Overlays.Select(overlay => overlay.Id).Distinct().Count() != Overlays.Count
            || Watermarks.Count > 4 || Watermarks.Any(watermark => watermark is null))
            throw new ArgumentException("每个方案最多4个叠加画面和4个文字或图片水印。");
        foreach (var overlay in Overlays) overlay.Validate();
        foreach (var watermark in Watermarks)
        {
            // Each watermark is checked on a copy. An End of 0 is turned into 7200 so an
            // open-ended watermark passes WatermarkOptions.Validate, and the stored End stays 0.
            var clone = watermark.Clone();
            if (clone.End == 0) clone.End = 7200;
            clone.Validate();
        }
    }
}

internal sealed class EffectBatchOutput
{
    public string Folder { get; set; } = Path.Combine(ProductPreferences.Load().OutputFolder, "效果处理");
    public string Ratio { get; set; } = "source";
    public bool Fill { get; set; }
    public int ShortSide { get; set; }
    public string FrameRate { get; set; } = "原帧率";
    public string Container { get; set; } = "MP4";
    public int BitrateMbps { get; set; } = 8;

    /// <summary>
    /// A shallow copy is enough here, because every member is a string, int or bool.
    /// </summary>
    internal EffectBatchOutput Clone() => (EffectBatchOutput)MemberwiseClone();

    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(Folder) || !CanvasRatios.Values.Contains(Ratio)
            || ShortSide is not (0 or 720 or 1080 or 1440)
            || FrameRate is not ("原帧率" or "24" or "25" or "30" or "50" or "60")
            || Container is not ("MP4" or "MKV")
            || BitrateMbps is < 2 or > 20)
            throw new ArgumentException("请检查保存目录、画幅、尺寸、帧率与文件类型。");
        // GetFullPath throws on a malformed folder string, so invalid paths are rejected here. The
        // result itself is discarded.
        _ = Path.GetFullPath(Folder);
    }
}

internal sealed class EffectBatchOptions
{
    public List<VideoInfo> Sources { get; set; } = [];
    public string SplitMode { get; set; } = "不切分";
    public double IntervalSeconds { get; set; } = 10;
    public double SceneSensitivity { get; set; } = .35;
    public double TrimHead { get; set; }
    public double TrimTail { get; set; }
    public double MinimumSeconds { get; set; } = .5;
    public int Copies { get; set; } = 1;
    public bool BySourceFolder { get; set; } = true;
    public bool VaryVersions { get; set; } = true;
    public double VariationStrength { get; set; } = .3;
    public EffectBatchStyle Style { get; set; } = new();
    public EffectBatchOutput Output { get; set; } = new();

    internal void Validate(bool requireSources = true)
    {
        // Sources are capped at 100, must all be video, and must have a finite duration up to 7200
        // seconds and a frame rate in (0, 120]. Paths must differ when compared without regard to
        // case. Passing requireSources false allows an empty list.
        if (Sources is null || Sources.Count > 100
            || (requireSources && Sources.Count == 0)
            || Sources.Any(source => source is null || source.Kind != MediaKind.Video
                || !double.IsFinite(source.Duration) || source.Duration < .034 || source.Duration > 7200
                || !double.IsFinite(source.Fps) || source.Fps <= 0 || source.Fps > 120)
            || Sources.Select(source => source.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Sources.Count)
            throw new ArgumentException("每批支持最多100个不同视频，每个视频不超过2小时；请移除重复或无效素材。");
        // Asking for more than one copy without VaryVersions is rejected, so a job never produces
        // several identical copies.
        if (SplitMode is not ("不切分" or "按镜头" or "固定间隔")
            || new[] { IntervalSeconds, SceneSensitivity, TrimHead, TrimTail, MinimumSeconds, VariationStrength }.Any(value => !double.IsFinite(value))
            || IntervalSeconds is < 1 or > 600 || SceneSensitivity is < .1 or > .8
            || TrimHead is < 0 or > 3600 || TrimTail is < 0 or > 3600
            || MinimumSeconds is < .1 or > 60 || Copies is < 1 or > 5
            || VariationStrength is < .01 or > 1
            || Copies > 1 && !VaryVersions)
            throw new ArgumentException("请检查切分、裁头尾、最短时长和份数；多份结果需要开启变化版本。");
        if (Style is null || Output is null) throw new ArgumentException("效果与输出方案缺失。");
        Style.Validate();
        Output.Validate();
    }

    internal EffectBatchOptions Clone()
        => JsonSerializer.Deserialize<EffectBatchOptions>(
            JsonSerializer.Serialize(this, JsonStore.Options),
            JsonStore.Options)
        ?? throw new IOException("批次方案复制失败。");

    /// <summary>
    /// The hash covers the serialized options. For each image watermark it also covers the file's
    /// full path, length and last write time, with -1 when the file is missing. Replacing an image
    /// at the same path therefore changes the fingerprint.
    /// </summary>
    internal string Fingerprint()
    {
        var files = Style.Watermarks.Where(w => w.Kind == "图片")
            .Select(w =>
            {
                var file = new FileInfo(w.Image);
                return new
                {
                    Path = file.FullName,
                    Length = file.Exists ? file.Length : -1L,
                    Modified = file.Exists ? file.LastWriteTimeUtc.Ticks : -1L
                };
            })
            .OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Without image watermarks only the options are hashed. With them, a wrapper object
        // holding Version 1, the options and the file list is hashed instead.
        return files.Length == 0
            ? DubbingProject.Hash(JsonSerializer.Serialize(this, JsonStore.Options))
            : DubbingProject.Hash(JsonSerializer.Serialize(new { Version = 1, Options = this, Images = files }, JsonStore.Options));
    }
}

/// <summary>
/// Result of importing sources: the videos that were accepted, plus an issue for each problem
/// source with its reason and whether it was skipped.
/// </summary>
internal sealed record EffectBatchImportResult(IReadOnlyList<VideoInfo> Sources, IReadOnlyList<EffectBatchIssue> Issues);
internal sealed record EffectBatchIssue(string Source, string Reason, bool Skipped = false);
